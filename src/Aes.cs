using DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.Internal;
using System;

namespace DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint
{
    /// <summary>
    /// Represents the Atomizer Exchange System.
    /// </summary>
    public class Aes : Internal.PCPClient
    {
        #region --- Construction ---

        internal Aes(Controller paintController)
            : base(paintController.PCP)
        {
        }

        #endregion Construction

        #region --- Methods ---

        /// <summary>
        /// Moves parking unit to a specified position.
        /// </summary>
        /// <param name="position">Designated position.</param>
        /// <returns>
        /// If successful.
        /// </returns>
        public bool MoveParkingUnit(AexParkingPosition position)
        {
            try
            {
                // The enum is sent as its int value, so its numbering must match what the
                // controller expects.
                Object[] inData = new Object[] { (int)position };
                // Only Ok counts as success; any other code is logged as a warning and
                // returns false.
                if (PCP.ExecuteCommand(RobApi2.Paint.CommandId.AesMoveApplicator, inData).Result == RobApi2.Paint.CommandResultCode.Ok)
                {
                    return true;
                }
                // The numeric result code is not logged, only that the command failed.
                Logging.Log.Msg(Logging.Log.Severity.Warning, this.GetType().ToString() + "::MoveParkingUnit()::Failed!");
            }
            catch (Exception exp)
            {
                Logging.Log.Exception(exp);
            }
            return false;
        }

        /// <summary>
        /// Cleans the unit.
        /// </summary>
        /// <param name="position">The position.</param>
        /// <returns>
        ///   <c>true</c> If successful.
        /// </returns>
        public bool MoveCleaningUnit(AexCleaningPosition position)
        {
            try
            {
                Object[] inData = new Object[] { (int)position };
                if (PCP.ExecuteCommand(RobApi2.Paint.CommandId.AesMoveCleaningUnit, inData).Result == RobApi2.Paint.CommandResultCode.Ok)
                {
                    return true;
                }
                Logging.Log.Msg(Logging.Log.Severity.Warning, this.GetType().ToString() + "::MoveCleaningUnit()::Failed!");
            }
            catch (Exception exp)
            {
                Logging.Log.Exception(exp);
            }
            return false;
        }

        /// <summary>
		/// Chucking / unchucking of an atomizer.
        /// </summary>
        /// <param name="operation">Control operation.</param>
        /// <returns>
        /// If successful.
        /// </returns>
        public bool AtomizerChuckingControl(AexChuckingOperation operation)
        {
            try
            {
                // The operation is sent as its int value.
                Object[] inData = new Object[] { (int)operation };
                if (PCP.ExecuteCommand(RobApi2.Paint.CommandId.AesApplicatorChuckControl, inData).Result == RobApi2.Paint.CommandResultCode.Ok)
                {
                    return true;
                }
                Logging.Log.Msg(Logging.Log.Severity.Warning, this.GetType().ToString() + "::AtomizerChuckingControl()::Failed!");
            }
            catch (Exception exp)
            {
                Logging.Log.Exception(exp);
            }
            return false;
        }

        #endregion Methods
    }
}
