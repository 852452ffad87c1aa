using System;

namespace DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint
{
    /// <summary>
    /// Contains information about a missing application.
    /// </summary>
    public class UpgradeInfo : System.IComparable
    {
        #region --- Private ---

        /// <summary>
        /// The trailing space is part of the prefix; AppInfo keeps only the text after it.
        /// </summary>
        const string	APPINFO_HEADER				= "#appinfo IPS ";

        private string _fileName;

        #endregion Private

        #region --- Public ---

        /// <summary>
        /// Upgrade state.
        /// </summary>
        public UpgradeState State { get; private set; }
        /// <summary>
        /// Application info.
        /// </summary>
        public string AppInfo { get; private set; }
        /// <summary>
        /// Date and time info.
        /// </summary>
        public string DateTimeInfo { get; private set; }

        #endregion Public

        #region --- Properties ---

        #endregion Properties

        #region --- Construction ---
        /// <summary>
        /// Initializes a new instance of the <see cref="UpgradeInfo"/> class.
        /// </summary>
        public UpgradeInfo()
            : this(String.Empty, new string[] {String.Empty, "Idle", String.Empty})
        {
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="UpgradeInfo"/> class.
        /// </summary>
        /// <param name="fileName">The name of the file.</param>
        /// <param name="upgradeInfo">Upgrade info.</param>
        public UpgradeInfo(string fileName, string[] upgradeInfo)
        {
            _fileName = fileName;
            // Fewer than three entries or a null array yields Failed with AppInfo and DateTimeInfo
            // left null.
            if ((upgradeInfo != null) && (upgradeInfo.Length >= 3))
            {
                // Without the header prefix AppInfo stays null even when the other fields parse.
                if (upgradeInfo[0].StartsWith(APPINFO_HEADER))
                {
                    AppInfo = upgradeInfo[0].Substring(APPINFO_HEADER.Length);
                }
                switch (upgradeInfo[1])
                {
                    case "Downloading":
                        State = UpgradeState.Downloading;
                        break;
                    case "Success":
                        State = UpgradeState.Success;
                        break;
                    case "Idle":
                        State = UpgradeState.Idle;
                        break;
                    // Any unrecognised state text, case included, counts as Failed.
                    default:
                        State = UpgradeState.Failed;
                        break;
                }
                DateTimeInfo = upgradeInfo[2];
            }
            else
            {
                State = UpgradeState.Failed;
            }
        }
        #endregion Construction

        #region --- Methods ---

        internal void SetState(UpgradeState state)
        {
            State = state;
        }
        #endregion Methods

        #region --- Overrides ---

        /// <summary>
        /// Returns a <see cref="T:System.String"/> that represents the current <see cref="T:System.Object"/>.
        /// </summary>
        /// <returns>
        /// A <see cref="T:System.String"/> that represents the current <see cref="T:System.Object"/>.
        /// </returns>
        public override string ToString()
        {
            return _fileName + ", " + State;
        }

        #endregion Overrides

        #region IComparable Members

        /// <summary>
        /// Orders only by State, using the enum's numeric values; file name and dates are ignored.
        /// </summary>
        int IComparable.CompareTo(object obj)
        {
            if (obj is UpgradeInfo)
            {
                UpgradeInfo other = (UpgradeInfo)obj;
                if (State > other.State)
                {
                    return 1;
                }
                else if (State < other.State)
                {
                    return -1;
                }
                return 0;
            }
            // Comparing with null or another type throws instead of returning a value.
            throw new Exception("Object is not a UpgradeInfo");
        }

        #endregion
    }
}
