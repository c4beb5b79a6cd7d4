using System;
using System.Linq;

namespace Xk12Jog
{
    /// <summary>
    /// Event args for general Xkeys events such as button and LED activity.
    /// </summary>
    public class XKeyEventArgs : EventArgs
    {
        /// <summary>
        /// Physical device ID
        /// </summary>
        public int PID { get; set; }

        /// <summary>
        /// Unique device ID
        /// </summary>
        public int UID { get; set; }

        /// <summary>
        /// Combination ID
        /// </summary>
        public int CID { get; set; }

        /// <summary>
        /// PIEHandle is all XKeys devices connected to the system
        /// </summary>
        public int PIEHandle { get; set; }

        /// <summary>
        /// Press state is true if key is pressed
        /// </summary>
        public bool PressState { get; set; }

        /// <summary>
        /// Was this event caused by the cache data stuffing?
        /// </summary>
        public bool GeneratedData { get; set; }

        /// <summary>
        /// Timestamp reported by the device driver
        /// </summary>
        public long TimeStamp { get; set; }

        /// <summary>
        /// Button states returned from device driver
        /// </summary>
        public int[] ButtonStates { get; set; }

        #region Augments
        /// <summary>
        /// Alt key is down which may be OR'd with .Shift and/or .Control.
        /// </summary>
        public bool Alt { get; private set; }
        /// <summary>
        /// Control key is down which may be OR'd with .Alt and/or .Shift.
        /// </summary>
        public bool Control { get; private set; }
        /// <summary>
        /// Shift key is down which ma be OR'd with .Alt and/or .Control.
        /// </summary>
        public bool Shift { get; private set; }
        /// <summary>
        /// Initialize XkeyEventArgs member variables.
        /// </summary>
        /// <param name="Alt"></param>
        /// <param name="Control"></param>
        /// <param name="Shift"></param>
        public XKeyEventArgs(bool Alt, bool Control, bool Shift)
        {
            // The parameters share their names with the properties, so the "this." qualifier is
            // what makes these lines reach the properties. Without it each line would assign a
            // parameter to itself, and Alt, Control and Shift would keep their default of false
            // for every key event. The private setters make this constructor the only place the
            // modifier state is set, so it stays fixed for the life of the event object while the
            // other members remain settable by any caller.
            this.Alt = Alt;
            // Each flag is stored on its own with no check against the others, so any mix is
            // accepted, from none held to all three held, such as Control together with Shift.
            this.Control = Control;
            this.Shift = Shift;
        }
        #endregion
    }

    /// <summary>
    /// Event args for XKeys connect and disconnect events. 
    /// </summary>
    public class XKeyPlugEventArgs : EventArgs
    {
        /// <summary>
        /// Physical device ID
        /// </summary>
        public int PID { get; set; }

        /// <summary>
        /// Unique device ID
        /// </summary>
        public int UID { get; set; }

        /// <summary>
        /// PIEHandle is all XKeys devices connected to the system
        /// </summary>
        public int PIEHandle { get; set; }

        /// <summary>
        /// Initialize XkeyPlugEventArgs member variables.
        /// </summary>
        public XKeyPlugEventArgs()
        {
        }
    }

    /// <summary>
    /// Event args for Xkeys jog wheel events. 
    /// </summary>
    public class XKeyJogArgs : EventArgs
    {
        /// <summary>
        /// Physical device ID
        /// </summary>
        public int PID { get; set; }

        /// <summary>
        /// Unique device ID
        /// </summary>
        public int UID { get; set; }

        /// <summary>
        /// PIEHandle is all XKeys devices connected to the system
        /// </summary>
        public int PIEHandle { get; set; }

        /// <summary>
        /// Was this event caused by the cache data stuffing?
        /// </summary>
        public bool GeneratedData { get; set; }

        /// <summary>
        /// Timestamp reported by the device driver
        /// </summary>
        public long TimeStamp { get; set; }

        /// <summary>
        /// Jog wheel delta
        /// </summary>
        public int Jog { get; set; }

        #region Augments
        /// <summary>
        /// Alt key is down which may be OR'd with .Shift and/or .Control.
        /// </summary>
        public bool Alt { get; private set; }
        /// <summary>
        /// Control key is down which may be OR'd with .Alt and/or .Shift.
        /// </summary>
        public bool Control { get; private set; }
        /// <summary>
        /// Shift key is down which ma be OR'd with .Alt and/or .Control.
        /// </summary>
        public bool Shift { get; private set; }
        /// <summary>
        /// Initialize XkeyEventArgs member variables.
        /// </summary>
        /// <param name="Alt"></param>
        /// <param name="Control"></param>
        /// <param name="Shift"></param>
        public XKeyJogArgs(bool Alt, bool Control, bool Shift)
        {
            // Same rule as for key events: "this." is required because the parameters hide the
            // properties, and the private setters mean the modifiers seen by a jog handler are
            // exactly the values passed here. Jog and the device fields can still be changed after
            // construction, but the modifiers cannot.
            this.Alt = Alt;
            // Flags are copied as given, with no validation, so any combination is a valid jog
            // event.
            this.Control = Control;
            this.Shift = Shift;
        }
        #endregion
    }

    /// <summary>
    /// Event args for Xkeys shuttle wheel events. 
    /// </summary>
    public class XKeyShuttleArgs : EventArgs
    {
        /// <summary>
        /// Physical device ID
        /// </summary>
        public int PID { get; set; }

        /// <summary>
        /// Unique device ID
        /// </summary>       
        public int UID { get; set; }

        /// <summary>
        /// PIEHandle is all XKeys devices connected to the system
        /// </summary>
        public int PIEHandle { get; set; }

        /// <summary>
        /// Was this event caused by the cache data stuffing?
        /// </summary>
        public bool GeneratedData { get; set; }

        /// <summary>
        /// Timestamp reported by the device driver
        /// </summary>
        public long TimeStamp { get; set; }

        /// <summary>
        /// Detented shuttle value
        /// </summary>
        public int Shuttle { get; set; }

        /// <summary>
        /// Raw, freespinning shuttle value
        /// </summary>
        public int ShuttleRaw { get; set; }

        #region Augments
        /// <summary>
        /// Alt key is down which may be OR'd with .Shift and/or .Control.
        /// </summary>
        public bool Alt { get; private set; }
        /// <summary>
        /// Control key is down which may be OR'd with .Alt and/or .Shift.
        /// </summary>
        public bool Control { get; private set; }
        /// <summary>
        /// Shift key is down which ma be OR'd with .Alt and/or .Control.
        /// </summary>
        public bool Shift { get; private set; }
        /// <summary>
        /// Initialize XkeyEventArgs member variables.
        /// </summary>
        /// <param name="Alt"></param>
        /// <param name="Control"></param>
        /// <param name="Shift"></param>
        public XKeyShuttleArgs(bool Alt, bool Control, bool Shift)
        {
            // The parameter names hide the properties, so dropping "this." would leave all three
            // modifiers false for shuttle events. The modifiers are set only here, while Shuttle,
            // ShuttleRaw and the device fields stay open to later assignment.
            this.Alt = Alt;
            // No check is made across the three flags, so every combination, including none, is
            // accepted.
            this.Control = Control;
            this.Shift = Shift;
        }
        #endregion
    }

}
