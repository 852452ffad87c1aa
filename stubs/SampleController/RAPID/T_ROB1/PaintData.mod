MODULE PaintData
    VAR num nProgramIndex := 1;
    VAR num nOption1 := 0;
    PERS num nMaterialIndex := 1;
    PERS num nSelMtrlIndex := 2;
ENDMODULE
