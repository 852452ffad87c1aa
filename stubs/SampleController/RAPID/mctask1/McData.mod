MODULE McData
    VAR num nMcStep := 0;
ENDMODULE
