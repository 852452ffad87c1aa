/*
 * Adjusts the brush offset signal of named channels on the brush device that was active when the
 * object was built. SetBrushFactor either writes the given value directly or adds it to the
 * current offset and clamps the sum to 1..200, then reports whether a write went through.
 */
using System;
using DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.Internal;
using DRAVEVIO.Robotics.Paint.IO.FileServices;
using DRAVEVIO.Robotics.Paint.PIB;
using DRAVEVIO.Robotics.Paint.Logging;
using ici.ips;

namespace DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint
{
    public class Factor
    {
        private BrushDevice _activeBrushDevice;
        /// <summary>
        /// Factor
        /// </summary>
        ///
        public Factor()
        {
            // Captured once, so a later change of the active brush device is not seen by this
            // instance.
            _activeBrushDevice = PIB.PIB.Instance.ActiveBrushDevice;
        }

        public bool SetBrushFactor(string name, int value)
        {
            // Defaults to a relative change.
            return SetBrushFactor(name, value, false);
        }

        public bool SetBrushFactor(string name, int value, bool absoluteValue)
        {
            bool isSucceeded = false;

            BrushChannelInfo[] brushChannelInfo = _activeBrushDevice.BrushChannelsInfo;

            // Every channel whose name equals the given one exactly, with case, is updated; with
            // no match the method returns false.
            for (int i = 0; i < brushChannelInfo.Length; i++)
            {
                if (brushChannelInfo[i].Name == name)
                {
                    try
                    {
                        // The sum is computed before the mode is checked: a current 150 plus 80 is
                        // 230, stored as 200; a current 5 plus -10 is -5, stored as 1.
                        double tmpValue = (double)((SignalBase)brushChannelInfo[i].BrushOffset).Value + value;
                        // An absolute value is written as given, without the 1..200 clamp.
                        if (absoluteValue)
                        {
                            ((SignalBase)brushChannelInfo[i].BrushOffset).Value = value;
                            isSucceeded = true;
                        }
                        else if (tmpValue > 200)
                        {
                            ((SignalBase)brushChannelInfo[i].BrushOffset).Value = 200;
                            isSucceeded = true;
                        }
                        else if (tmpValue < 1)
                        {
                            ((SignalBase)brushChannelInfo[i].BrushOffset).Value = 1;
                            isSucceeded = true;
                        }
                        else
                        {
                            ((SignalBase)brushChannelInfo[i].BrushOffset).Value = tmpValue;
                            isSucceeded = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Exception(ex);
                        // The result reflects the last matching channel, so a failure here can be
                        // replaced by a later success.
                        isSucceeded = false;
                    }
                }
            }
            return isSucceeded;
        }
    }
}
