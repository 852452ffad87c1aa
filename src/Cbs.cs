using System;
using DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.RobApi2.Paint;
using DRAVEVIO.Robotics.Paint.Logging;

namespace DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint
{
	/// <summary>
	///   Represents the Compact Station
	/// </summary>
	public class Cbs : Internal.PCPClient
	{
        private const string _OptionGlobalCBSHandler = "Compact CBS II Robot (Handler)";

		private ICbsSignals _cbsSignals;

		/// <summary>
		/// Chooses how station signals are read once per instance. When the controller reports the
		/// global handler option, the global signal set is used; otherwise the plain one is. All
		/// events and properties below forward to this choice, so it never changes after
		/// construction.
		/// </summary>
		internal Cbs(Controller paintController)
			: base(paintController.PCP)
		{
            // The option name must match the controller's option text exactly, or the plain signal
            // set is chosen silently.
            if (IRC5.Controller.HasOption(paintController.RobotController.Options, _OptionGlobalCBSHandler))
            {
                _cbsSignals = new GlobalCbsSignals(this, paintController);
            }
            else
            {
                _cbsSignals = new CbsSignals(this, paintController);
            }
		}

		/// <summary>
		///   Operation  for enabling Servo in CBS
		/// </summary>
		/// <returns>true if succeeded</returns>
		public bool ServoEnable()
		{
			try
			{
				// The same command both enables and disables the servo. 0 means enable here, and
				// ServoDisable sends 1.
				var args = new object[] { 0 };
				// Only an exact Success counts. Any other code, or an exception, makes the method
				// return false after logging.
				var result = PCP.ExecuteCommand(CommandId.CBSServoEnableOperationOperation, args);
				if (result.Result == CommandResultCode.Ok)
					return true;
                // GetType() logs the runtime type, so a subclass shows its own name in the
                // message.
                Log.Msg(Log.Severity.Warning, GetType().ToString() + "::ServoEnable()::Failed!");
			}
			catch (Exception ex)
			{
                Log.Exception(ex);
			}
			return false;
		}

		/// <summary>
		///   Operation  for disabling Servo in CBS
		/// </summary>
		/// <returns>true if succeeded</returns>
		public bool ServoDisable()
		{
			try
			{
				// 1 selects disable on the shared enable command, the opposite of ServoEnable's 0.
				var args = new object[] { 1 };
				var result = PCP.ExecuteCommand(CommandId.CBSServoEnableOperationOperation, args);
				if (result.Result == CommandResultCode.Ok)
					return true;
                Log.Msg(Log.Severity.Warning, GetType().ToString() + "::ServoDisable()::Failed!");
			}
			catch (Exception ex)
			{
                Log.Exception(ex);
			}
			return false;
		}

		/// <summary>
		///   Operation for releasing the motor brake in CBS motion group.
		///
		///   0 or 5:   All break is released.
		///   1-4:      Particular motor break selected
		/// </summary>
		/// <param name="args">Parameter, range 0 to 5</param>
		/// <returns>true if succeeded</returns>
		public bool ServoBrakeRelease(object[] args)
		{
			try
			{
				// The caller's array goes through unchanged and is not range-checked here. Release
				// and hold send the same command id, so the array contents alone decide what the
				// station does.
				var result = PCP.ExecuteCommand(CommandId.CBSServoBrakeOperation, args);
				if (result.Result == CommandResultCode.Ok)
					return true;
                Log.Msg(Log.Severity.Warning, GetType().ToString() + "::ServoBrakeRelease()::Failed!");
			}
			catch (Exception ex)
			{
                Log.Exception(ex);
			}
			return false;
		}

        /// <summary>
        ///   Operation for holding the motor brake in CBS motion group.
        ///
        ///   0 or 5:   All break is released.
        ///   1-4:      Particular motor break selected
        /// </summary>
        /// <param name="args">Parameter, range 0 to 5</param>
        /// <returns>true if succeeded</returns>
        public bool ServoBrakeHold(object[] args)
        {
            try
            {
                // Same command id as ServoBrakeRelease. Whether the brake is held or released
                // depends only on the args the caller supplies.
                var result = PCP.ExecuteCommand(CommandId.CBSServoBrakeOperation, args);
                if (result.Result == CommandResultCode.Ok)
                    return true;
                Log.Msg(Log.Severity.Warning, GetType().ToString() + "::ServoBrakeHold()::Failed!");
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return false;
        }

		/// <summary>
		///   Execute calibration of the servo arm
		/// </summary>
		/// <returns>true if succeeded</returns>
		public bool ServoCalibrate()
		{
			try
			{
				var result = PCP.ExecuteCommand(CommandId.CbsServoCalibration, null);
				if (result.Result == CommandResultCode.Ok)
					return true;
				Log.Msg(Log.Severity.Warning, GetType().ToString() + "::ServoCalibrate()::Failed!");
			}
			catch (Exception ex)
			{
                Log.Exception(ex);
			}
			return false;
		}

		/// <summary>
		///   Acceleration of the arm
		/// </summary>
		/// <param name="percent">
		///   Sets the acceleration in percentage of the maximum allowed
		///   acceleration for the motor. Range 10 % - 100 %.
		/// </param>
		/// <returns>true if succeeded</returns>
		public bool ServoAcceleration(int percent)
		{
			try
			{
				// The percent is sent as given. No clamping to the documented range happens on
				// this side.
				var args = new object[] { percent };
				var result = PCP.ExecuteCommand(CommandId.CbsServeroAcceleration, args);
				if (result.Result == CommandResultCode.Ok)
					return true;
                Log.Msg(Log.Severity.Warning, GetType().ToString() + "::ServoAcceleration()::Failed!");
			}
			catch (Exception ex)
			{
                Log.Exception(ex);
			}
			return false;
		}

		/// <summary>
		///   Speed of the arm
		/// </summary>
		/// <param name="percent">
		///   Sets the speed in percentage of the maximum allowed
		///   speed for the motor. Range 1 % - 100 %.
		/// </param>
		/// <returns>true if succeeded</returns>
		public bool ServoSpeed(int percent)
		{
			try
			{
				// The percent is sent unclamped. An out-of-range value is left for the station to
				// reject, which shows here as a false result.
				var args = new object[] { percent };
				var result = PCP.ExecuteCommand(CommandId.CbsServoSpeed, args);
				if (result.Result == CommandResultCode.Ok)
					return true;
                Log.Msg(Log.Severity.Warning, GetType().ToString() + "::ServoSpeed()::Failed!");
			}
			catch (Exception ex)
			{
                Log.Exception(ex);
			}
			return false;
		}

		/// <summary>
		///   Servo movement in CBS to the right gripper station
		/// </summary>
		/// <param name="address">PLC gripper address</param>
		/// <returns>CommandResultCode</returns>
		public CommandResultCode ServoMoveRightGripper(int address)
		{
			try
			{
				/** For all new IRC5 products the new variant is to be used
				 *  I.e Product Revision = 2 (Introduced 31Mar2008 in product revision)
				 */
				const bool newVariantOfCbsServoMove = true;
				// The second element picks the side: 1 is right, and ServoMoveLeftGripper sends 2.
				// The address comes first.
				var args = new object[] { address, 1 }; 
				// The trailing true asks ExecuteCommand for the newer command variant. The
				// argument layout above is the one that variant expects.
				var result = PCP.ExecuteCommand(CommandId.CBSServoMove, args, newVariantOfCbsServoMove);
				// SingleCommandExecutionOnly is accepted like Success and returned as is, so
				// callers can tell the two apart. Every other code is collapsed into CommandFailed
				// below.
				if (result.Result == CommandResultCode.Ok || result.Result == CommandResultCode.SingleCommandExecutionOnly)
					return result.Result;
                Log.Msg(Log.Severity.Warning, GetType().ToString() + "::ServoMoveRightGripper()::Failed!");
			}
			catch (Exception ex)
			{
                Log.Exception(ex);
			}
			// Also reached after an exception, so callers never see the station's specific failure
			// code.
			return CommandResultCode.CommandFailed;
		}


		/// <summary>
		///   Servo movement in CBS to the left gripper station
		/// </summary>
		/// <param name="address">PLC gripper address</param>
		/// <returns>CommandResultCode</returns>
		public CommandResultCode ServoMoveLeftGripper(int address)
		{
			try
			{
                /** For all new IRC5 products the new variant is to be used
				 *  I.e Product Revision = 2 (Introduced 31Mar2008 in product revision)
				 */
                const bool newVariantOfCbsServoMove = true;
				// 2 selects the left side. The address is sent first, as in the right-hand move.
				var args = new object[] { address, 2 };
                var result = PCP.ExecuteCommand(CommandId.CBSServoMove, args, newVariantOfCbsServoMove);
                if (result.Result == CommandResultCode.Ok || result.Result == CommandResultCode.SingleCommandExecutionOnly)
					return result.Result;
                Log.Msg(Log.Severity.Warning, GetType().ToString() + "::ServoMoveLeftGripper()::Failed!");
			}
			catch (Exception ex)
			{
                Log.Exception(ex);
			}
			return CommandResultCode.CommandFailed;
		}


		/// <summary>
		///   Notifies the CalStatus has changed
		/// </summary>
		public event Handler<Cbs, CbsCalibrationState> CalStatusChanged
		{
			// Subscriptions go straight to the signal object chosen in the constructor. This class
			// keeps no handler list of its own.
			add { _cbsSignals.CalStatusChanged += value; }
			remove { _cbsSignals.CalStatusChanged -= value; }
		}

		/// <summary>
		///   Notifies the Brake state changed
		/// </summary>
		public event Handler<Cbs, bool> BrakeChanged
		{
			add { _cbsSignals.BrakeChanged += value; }
			remove { _cbsSignals.BrakeChanged -= value; }
		}
		/// <summary>
		///   Notifies the Enabled state changed
		/// </summary>
		public event Handler<Cbs, bool> EnabledChanged
		{
			add { _cbsSignals.EnabledChanged += value; }
			remove { _cbsSignals.EnabledChanged -= value; }
		}

		/// <summary>
		///   Notifies the AngleAct has changed
		/// </summary>
		public event Handler<Cbs, double> AngleActChanged
		{
			add { _cbsSignals.AngleActChanged += value; }
			remove { _cbsSignals.AngleActChanged -= value; }
		}
		
		/// <summary>
		///   Notifies the VertAct has changed
		/// </summary>
		public event Handler<Cbs, double> VertActChanged
		{
			add { _cbsSignals.VertActChanged += value; }
			remove { _cbsSignals.VertActChanged -= value; }
		}

		/// <summary>
		///   Gets the current calibration state
		/// </summary>
		public CbsCalibrationState CalStatus
		{
			get { return _cbsSignals.CalStatus; }
		}
		/// <summary>
		///   Gets or sets the Brake state
		/// </summary>
		public bool Brake
		{
			get { return _cbsSignals.Brake; }
			// Writes go to the signal object and are not routed through the command channel that
			// the methods here use.
			set { _cbsSignals.Brake = value; }
		}

		/// <summary>
		///   Gets or sets whether the motors are enabled or not
		/// </summary>
		public bool Enabled
		{
			get { return _cbsSignals.Enabled; }
			set { _cbsSignals.Enabled = value; }
		}

		/// <summary>
		///   Gets the axis value
		/// </summary>
		public double AngleAct
		{
			get { return _cbsSignals.AngleAct; }
		}

		/// <summary>
		///   Reset Cbs then initialize Cbs States and read data
		/// </summary>
		/// <returns>true if succeeded</returns>
		public bool ResetAndRereadData()
		{
			try
			{
				// Takes no arguments. Success is the only result that returns true.
				var result = PCP.ExecuteCommand(CommandId.CbsResetStatesAndRereadData, null);
				if (result.Result == CommandResultCode.Ok)
					return true;
                Log.Msg(Log.Severity.Warning, GetType().ToString() + "::ResetAndRereadData()::Failed!");
			}
			catch (Exception ex)
			{
                Log.Exception(ex);
			}
			return false;
		}

		/// <summary>
		///   Move the Compact Servo arm up vertically
		/// </summary>
		/// <returns>CommandResultCode</returns>
		public CommandResultCode ArmVerticalUp()
		{
			try
			{
				/** For all new IRC5 products the new variant is to be used
				 *  I.e Product Revision = 2 (Introduced 31Mar2008 in product revision)
				 */
				const bool newVariantOfCbsArmVert = true;
				// 1 means up on the shared vertical command, and ArmVerticalDown sends 2.
				var args = new object[] { 1 };
				var result = PCP.ExecuteCommand(CommandId.CBSArmVerticalOp, args, newVariantOfCbsArmVert);
                // As with the moves, SingleCommandExecutionOnly is passed back to the caller, and
                // any other failure becomes CommandFailed.
                if (result.Result == CommandResultCode.Ok || result.Result == CommandResultCode.SingleCommandExecutionOnly)
					return result.Result;
                Log.Msg(Log.Severity.Warning, GetType().ToString() + "::ArmVerticalUp()::Failed!");
			}
			catch (Exception ex)
			{
                Log.Exception(ex);
			}
			return CommandResultCode.CommandFailed;
		}
		
		/// <summary>
		///   Move the Compact Servo arm down vertically
		/// </summary>
		/// <returns>CommandResultCode</returns>
		public CommandResultCode ArmVerticalDown()
		{
			try
			{
				/** For all new IRC5 products the new variant is to be used
				 *  I.e Product Revision = 2 (Introduced 31Mar2008 in product revision)
				 */
				const bool newVariantOfCbsArmVert = true;
				// 2 means down on the same command that ArmVerticalUp uses with 1.
				var args = new object[] { 2 };
				var result = PCP.ExecuteCommand(CommandId.CBSArmVerticalOp, args, newVariantOfCbsArmVert);
                if (result.Result == CommandResultCode.Ok || result.Result == CommandResultCode.SingleCommandExecutionOnly)
					return result.Result;
                Log.Msg(Log.Severity.Warning, GetType().ToString() + "::ArmVerticalDown()::Failed!");
			}
			catch (Exception ex)
			{
                Log.Exception(ex);
			}
			return CommandResultCode.CommandFailed;
		}

		/// <summary>
		///   Open Compact Station WW-gripper open
		///   - Close Gandry gripper using DO
        ///   Compact Station only: Check compact station door closed
        ///   - Compact Station only: Check compact station down, else error
		///   - Check gandry gripper open ***/
		/// </summary>
		/// <returns>CommandResultCode</returns>
		public CommandResultCode RightGripperOpen()
		{
			try
			{
				/** For all new IRC5 products the new variant is to be used
				 *  I.e Product Revision = 2 (Introduced 31Mar2008 in product revision)
				 */
				const bool newVariantOfCbsGripper = true;
				// The first element selects the gripper (1 right, 2 left) and the second the
				// action (1 open, 2 close). Here that is {1, 1}, so the right gripper opens.
				var args = new object[] { 1, 1 };
				var result = PCP.ExecuteCommand(CommandId.CBSGripperOperation, args, newVariantOfCbsGripper);
                if (result.Result == CommandResultCode.Ok || result.Result == CommandResultCode.SingleCommandExecutionOnly)
					return result.Result;
                Log.Msg(Log.Severity.Warning, GetType().ToString() + "::RightGripperOpen()::Failed!");
			}
			catch (Exception ex)
			{
                Log.Exception(ex);
			}
			return CommandResultCode.CommandFailed;
		}

		/// <summary>
		///   Open Compact Station WW-gripper close
		///   - Close Gandry gripper using DO  ***/
        ///   Compact Station only: 
        ///       - Ceck compact door closed (not neccesary if the gun gripper is open since it is open)
        ///       - Check compact down, else error (not neccesary if the gun gripper is open since it is open)
        /// </summary>
        /// <returns>CommandResultCode</returns>
		public CommandResultCode RightGripperClose()
		{
			try
			{
				/** For all new IRC5 products the new variant is to be used
				 *  I.e Product Revision = 2 (Introduced 31Mar2008 in product revision)
				 */
				const bool newVariantOfCbsGripper = true;
				// {1, 2} sends right gripper, close.
				var args = new object[] { 1, 2 };
				var result = PCP.ExecuteCommand(CommandId.CBSGripperOperation, args, newVariantOfCbsGripper);
                if (result.Result == CommandResultCode.Ok || result.Result == CommandResultCode.SingleCommandExecutionOnly)
					return result.Result;
                Log.Msg(Log.Severity.Warning, GetType().ToString() + "::RightGripperClose()::Failed!");
			}
			catch (Exception ex)
			{
                Log.Exception(ex);
			}
			return CommandResultCode.CommandFailed;
		}

		/// <summary>
        ///   Open Compact Station Left-gripper open
        ///   - Close Gandry gripper using DO
        ///   Compact Station only: Check compact station door closed
        ///   Compact Station only: Check compact station down, else error
        ///   - Check gandry gripper open
        /// </summary>
		/// <returns>CommandResultCode</returns>
		public CommandResultCode LeftGripperOpen()
		{
			try
			{
				// {2, 1} sends left gripper, open. Here the args are built before the variant
				// flag, but that order has no effect.
				var args = new object[] { 2, 1 };
				/** For all new IRC5 products the new variant is to be used
				 *  I.e Product Revision = 2 (Introduced 31Mar2008 in product revision)
				 */
				const bool newVariantOfCbsGripper = true;
				var result = PCP.ExecuteCommand(CommandId.CBSGripperOperation, args, newVariantOfCbsGripper);
                if (result.Result == CommandResultCode.Ok || result.Result == CommandResultCode.SingleCommandExecutionOnly)
					return result.Result;
                Log.Msg(Log.Severity.Warning, GetType().ToString() + "::LeftGripperOpen()::Failed!");
			}
			catch (Exception ex)
			{
                Log.Exception(ex);
			}
			return CommandResultCode.CommandFailed;
		}

		/// <summary>
		///   Open Compact Station Left-gripper close
		///   - Close Gandry gripper using DO
		///   - Check gandry gripper open
		/// </summary>
		/// <returns>CommandResultCode</returns>
		public CommandResultCode LeftGripperClose()
		{
			try
			{
				// {2, 2} sends left gripper, close.
				var args = new object[] { 2, 2 };
				/** For all new IRC5 products the new variant is to be used
				 *  I.e Product Revision = 2 (Introduced 31Mar2008 in product revision)
				 */
				const bool newVariantOfCbsGripper = true;
				var result = PCP.ExecuteCommand(CommandId.CBSGripperOperation, args, newVariantOfCbsGripper);
                if (result.Result == CommandResultCode.Ok || result.Result == CommandResultCode.SingleCommandExecutionOnly)
					return result.Result;
                Log.Msg(Log.Severity.Warning, GetType().ToString() + "::LeftGripperClose()::Failed!");
			}
			catch (Exception ex)
			{
                Log.Exception(ex);
			}
			return CommandResultCode.CommandFailed;
		}

		/// <summary>
		///   Lock the OP station, avoid robot and operator presence simultaneously while internal fence lock is applied.
		/// </summary>
		/// <param name="address">Specify the station index, counts from 1 to bell count </param>
		/// <returns>true if succeeded</returns>
		public bool StationLock(int address)
		{
			try
			{
                const int lockBit = 1;
				// The station address comes first and the action second. 1 locks, and
				// StationUnlock sends 2 on the same command. The address is not checked against
				// the station count here.
				var args = new object[] { address, lockBit };
				var result = PCP.ExecuteCommand(CommandId.CBSStationLocking, args);
				if (result.Result == CommandResultCode.Ok)
					return true;
                Log.Msg(Log.Severity.Warning, GetType().ToString() + "::StationLock()::Failed!");
			}
			catch (Exception ex)
			{
                Log.Exception(ex);
			}
			return false;
		}

		/// <summary>
		///   Unlock the OP station, robot can operate again.
		/// </summary>
		/// <param name="address">Specify the station index, counts from 1 to bell count </param>
		/// <returns>true if succeeded</returns>
		public bool StationUnlock(int address)
		{
			try
			{
				// 2 unlocks on the shared locking command.
				const int unlockBit = 2;
				var args = new object[] { address, unlockBit };
				var result = PCP.ExecuteCommand(CommandId.CBSStationLocking, args);
				if (result.Result == CommandResultCode.Ok)
					return true;
                Log.Msg(Log.Severity.Warning, GetType().ToString() + "::StationUnlock()::Failed!");
			}
			catch (Exception ex)
			{
                Log.Exception(ex);
			}
			return false;
		}

		/// <summary>
		///   Move the Compact Servo arm up vertically a one step increment.
		/// </summary>
		/// <param name="stepInMillimeter">
		///   Movement increment in millimeters.
		///   Range: -200 to 200 mm.
		/// </param>
		/// <returns>CommandResultCode</returns>
		public CommandResultCode ArmVerticalStepUp(int stepInMillimeter)
		{
			try
			{
				const bool newVariantOfCbsArmVertStepUp = true;
				// The step is sent unchanged, sign included. No range check happens here, and the
				// direction comes from the command id, not from the sign alone.
				var args = new object[] { stepInMillimeter };
				var result = PCP.ExecuteCommand(CommandId.CBSArmVerticalStepUp, args, newVariantOfCbsArmVertStepUp);
                if (result.Result == CommandResultCode.Ok || result.Result == CommandResultCode.SingleCommandExecutionOnly)
					return result.Result;
                Log.Msg(Log.Severity.Warning, GetType().ToString() + "::ArmVerticalStepUp()::Failed!");
			}
			catch (Exception ex)
			{
                Log.Exception(ex);
			}
			return CommandResultCode.CommandFailed;
		}

		/// <summary>
		///   Move the Compact Servo arm down vertically a one step increment.
		/// </summary>
		/// <param name="stepInMillimeter">
		///   Movement increment in millimeters.
		///   Range: -200 to 200 mm.
		/// </param>
		/// <returns>CommandResultCode</returns>
		public CommandResultCode ArmVerticalStepDown(int stepInMillimeter)
		{
			try
			{
				const bool newVariantOfCbsArmVertStepDown = true;
				var args = new object[] { stepInMillimeter };
				// Uses its own command id, separate from the step-up command. The value itself is
				// sent exactly as given.
				var result = PCP.ExecuteCommand(CommandId.CBSArmVerticalStepDown, args, newVariantOfCbsArmVertStepDown);
                if (result.Result == CommandResultCode.Ok || result.Result == CommandResultCode.SingleCommandExecutionOnly)
					return result.Result;
                Log.Msg(Log.Severity.Warning, GetType().ToString() + "::ArmVerticalStepDown()::Failed!");
			}
			catch (Exception ex)
			{
                Log.Exception(ex);
			}
			return CommandResultCode.CommandFailed;
		}

		/// <summary>
		///   Semi-automatic maintenance operations for future expansions. 
		/// </summary>
		/// <param name="par1">
		///   Range from 0-100, parameter01 command is input from external controller.
		/// </param>
		/// <returns></returns>
		public bool CbsSemiAutomaticMaintenanceOp(int par1)
		{
			try
			{
				// The parameter goes through unvalidated. Only Success returns true.
				var args = new object[] { par1 };
				var result = PCP.ExecuteCommand(CommandId.CbsSemiAutomaticMaintenanceOp, args);
				if (result.Result == CommandResultCode.Ok)
					return true;
                Log.Msg(Log.Severity.Warning, GetType().ToString() + "::CbsSemiAutomaticMaintenanceOp()::Failed!");
			}
			catch (Exception ex)
			{
                Log.Exception(ex);
			}
			return false;
		}
	}
}
