using System;
using System.Collections.Generic;
using DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint;

namespace DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint
{
    /// <summary>
    /// Entry point for all IRC5 Painter use, provides methods to acquire
    /// an instance of an IRC5 that contains complete support for Paint Operation.
    /// </summary>
    public sealed class Controllers
    {

        /// <summary>
        /// One wrapper per controller GUID for the whole process; the list is static so every
        /// Controllers instance shares it.
        /// </summary>
        private static List<Controller> m_lstPaintControllers;

        public Controllers()
        {
            // Locks on the type name string, so all instances and every caller locking the same
            // string serialize on it.
            lock (this.GetType().ToString())
            {
                if (m_lstPaintControllers == null)
                {
                    m_lstPaintControllers = new List<Controller>();
                }
            }
        }

        /// <summary>
        /// Returns the PaintController instance for the specified IRC5
        /// </summary>
        /// <param name="controller"></param>
        /// <returns></returns>
        public Controller GetController(DRAVEVIO.Robotics.Paint.Controller.IRC5.Controller controller)
        {
            try
            {
                lock (this.GetType().ToString())
                {
                    // Linear search by GUID; the first match wins, and a new wrapper is added only
                    // when none matches, so repeated calls return the same object.
                    foreach (Controller con in m_lstPaintControllers)
                    {
                        if (con.RobotController.GUID.Equals(controller.GUID))
                        {
                            return con;
                        }
                    }

                    Controller pController = new Controller(controller);
                    m_lstPaintControllers.Add(pController);
                    return pController;
                }
            }
            catch (Exception ext)
            {
                // Any failure, including a null controller argument, is rethrown wrapped with the
                // method name.
                throw new Exception(this.GetType().ToString() + "::GetController(...)", ext);
            }
        }
    }
}
