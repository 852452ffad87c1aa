namespace DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.Internal
{
    /// <summary>
    /// Represents a PCP client.
    /// </summary>
    public class PCPClient
    {
        #region Private Declarations
        /// <summary>
        /// The PCP.
        /// </summary>
        private PaintCommandProtocol m_Pcp;
        #endregion

        #region Public Properties
        /// <summary>
        /// Gets the PCP.
        /// </summary>
        /// <value>The PCP.</value>
        internal PaintCommandProtocol PCP
        {
            get
            {
                return this.m_Pcp;
            }
        }
        #endregion

        #region Construction
        /// <summary>
        /// Initializes a new instance of the <see cref="PCPClient"/> class.
        /// </summary>
        /// <param name="pcp">The PCP.</param>
        internal PCPClient(PaintCommandProtocol pcp)
        {
            // The protocol instance is shared with the controller, not owned; this class does not
            // dispose it.
            this.m_Pcp = pcp;
        }
        #endregion
    }
}
