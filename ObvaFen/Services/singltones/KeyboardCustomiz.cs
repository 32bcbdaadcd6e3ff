using System;

namespace ObvaFen.Services.singltones
{
    /// <summary>
    /// Sizes the dial-pad pages' controls to the screen.
    /// </summary>
    public class KeyboardCustomiz
    {
        /// <summary>
        /// The screen height the controls are drawn for, in device-independent units.
        /// </summary>
        private const double DesignHeight = 640;

        private static KeyboardCustomiz instance;

        private KeyboardCustomiz()
        {

        }

        public static KeyboardCustomiz GetInstance()
        {
            if (instance == null)
            {
                lock (MessageManager.objToSync)
                {
                    if (instance == null)
                    {
                        instance = new KeyboardCustomiz();
                    }
                }
            }
            return instance;
        }

        /// <summary>
        /// The scale for a control on this screen: 1 on a screen at least DesignHeight high, less on
        /// a shorter one (0.75 on a 480 high screen).
        /// </summary>
        public double GetScale()
        {
            double height = SizeCustomizManager.GetInstance().PercentageToHeight(100);
            return Math.Min(1, height / DesignHeight);
        }
    }
}
