/*
 * Gives the numeric codes of controller commands and of the results they return. Command codes are
 * grouped by range: master handling and log flushing below 100, controller and system control from
 * 101 to 111, material change in the 200s, applicator, brush and calibration in the 300s, program
 * execution and the job queue in the 400s, CBS from 700 to 750, AES from 770 to 775 and
 * accumulated volume from 780 to 789. Result codes are zero for success and negative for each
 * failure.
 */
namespace DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.RobApi2.Paint
{
  /// <summary>
  /// Each member carries an explicit code, so reordering members is harmless, but changing a value
  /// changes the code the name stands for; gaps such as 6 to 100 have no member.
  /// </summary>
  public enum CommandId
  {
    GetMaster = 1,
    ReleaseMaster = 2,
    FlushLogBuffers = 5,
    ControllerResetError = 101,
    ControllerStopExecution = 102,
    ControllerStartContinueProgExec = 103,
    ControllerCancelProgramExec = 104,
    ControllerModeChangeAck = 106,
    SystemMotorsOn = 110,
    SystemMotorsOff = 111,
    MaterialChangeStart = 200,
    MaterialChangeProceed = 201,
    MaterialChangeSuspend = 202,
    ResumeMaterialChange = 203,
    MaterialChangeCancel = 204,
    MaterialChangeCancelPending = 209,
    MaterialChangeErrorReset = 210,
    ApplicatorEnable = 302,
    ApplicatorDisable = 303,
    ApplicatorFluidEnable = 305,
    ApplicatorfluidDisable = 306,
    ReadMaterialConsumption = 310,
    HighVoltageEnable = 314,
    HighVoltageDisable = 315,
    SetBrushFactor = 320,
    GetBrushFactor = 321,
    CalibrateIPSCurve = 350,
    CalibrateRotationSensor = 355,
    ExecuteProgram = 400,
    MaterialLoad = 401,
    JobQueueHighPriorityInsert = 405,
    ControllerInhibitProduction = 406,
    ExternalStart = 413,
    JobQueueErase = 416,
    GetCurrentJobInformation = 419,
    JobQueuePeek = 420,
    JobQueueAppend = 421,
    JobQueueInsert = 422,
    JobQueueShift = 423,
    JobQueueReadInfo = 424,
    JobQueueGetIdFromEntry = 425,
    JobQueueDelete = 426,
    JobQueueModify = 427,
    JobQueueClear = 428,
    JobQueueSetExtraData = 450,
    CBSServoEnableOperationOperation = 700,
    CBSServoBrakeOperation = 701,
    CbsServoCalibration = 702,
    CbsServeroAcceleration = 703,
    CbsServoSpeed = 704,
    CbsResetStatesAndRereadData = 705,
    CbsRereadBypassFile = 706,
    CbsResetMaintenanceCounters = 707,
    SaveCbsData = 708,
    GetCbsState = 709,
    CBSArmVerticalOp = 710,
    CBSGripperOperation = 711,
    CBSServoMove = 712,
    CBSStationLocking = 713,
    CBSApplicatorControl = 714,
    CBSArmVerticalStepUp = 715,
    CBSArmVerticalStepDown = 716,
    CbsMarkCartridgeAsUnclean = 725,
    CbsMarkIfsAsUnclean = 726,
    CbsAddManualCartridge = 730,
    CbsRemoveManualCartridge = 731,
    CbsSemiAutomaticMaintenanceOp = 750,
    AesMoveApplicator = 770,
    AesMoveCleaningUnit = 771,
    AesApplicatorChuckControl = 772,
    AesIntegrityCheck = 775,
    SetAccumulatedVolume = 780,
    GetAccumulatedVolume = 781,
    ResetAccumulatedVolume = 782,
    SaveAccumulatedVolume = 789
  }

  /// <summary>
  /// Success is 0 and every failure is negative, so a result can be checked against Ok alone; -8
  /// and -9 have no member and would appear only as raw numbers.
  /// </summary>
  public enum CommandResultCode
  {
    /// <summary>
    /// Command execution OK.
    /// </summary>
    Ok = 0,
    /// <summary>
    /// Command execution failed.
    /// </summary>
    CommandFailed = -1,
    /// <summary>
    /// Command is unknown.
    /// </summary>
    UnknownCommand = -2,
    /// <summary>
    /// You are not master. Command can not be executed.
    /// </summary>
    NotMaster = -3,
    /// <summary>
    /// Command timed out.
    /// </summary>
    Timeout = -4,
    /// <summary>
    /// A value in the parameter list was invalid.
    /// Please consult command documentation.
    /// </summary>
    InvalidValue = -5,
    /// <summary>
    /// Illegal system mode.
    /// </summary>
    IllegalSystemMode = -6,
    /// <summary>
    /// Resource is unavailable.
    /// </summary>
    ResourceUnavailable = -7,
    /// <summary>
    /// Single command execution only.
    /// </summary>
    SingleCommandExecutionOnly = -10
  }
}
