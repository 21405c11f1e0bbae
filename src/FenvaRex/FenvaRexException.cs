namespace FenvaRex
{
    using System;
    using System.Diagnostics;
    using System.Runtime.Serialization;

    using RenroTor;

    /// <summary>
    /// Exceptions caused by GMDevice objects.
    /// </summary>
    [Serializable]
    internal class FenvaRexException : Exception
    {
        /// <summary>
        /// The port number.
        /// </summary>
        private int _portNumber;

        /// <summary>
        /// The address.
        /// </summary>
        private NetworkLocation _address = new NetworkLocation("0.0.0.0", 0, false);

        /// <summary>
        /// Initializes a new instance of the FenvaRexException class.
        /// </summary>
        [DebuggerStepThrough]
        public FenvaRexException()
        {
        }

        /// <summary>
        /// Initializes a new instance of the FenvaRexException class.
        /// </summary>
        /// <param name="message">
        /// The message.
        /// </param>
        [DebuggerStepThrough]
        public FenvaRexException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the FenvaRexException class.
        /// </summary>
        /// <param name="message">
        /// The message.
        /// </param>
        /// <param name="portNumber">
        /// The port number.
        /// </param>
        [DebuggerStepThrough]
        public FenvaRexException(string message, int portNumber)
            : base(message) 
        { 
            this._portNumber = portNumber; 
        }

        /// <summary>
        /// Initializes a new instance of the FenvaRexException class.
        /// </summary>
        /// <param name="message">
        /// The message.
        /// </param>
        /// <param name="address">
        /// The address.
        /// </param>
        [DebuggerStepThrough]
        public FenvaRexException(string message, NetworkLocation address)
            : base(message)
        {
            // Unlike the Address setter, this does not copy the address's port, so PortNumber
            // stays 0.
            this._address = address;
        }
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the FenvaRexException class.
        /// </summary>
        /// <param name="message">
        /// The message.
        /// </param>
        /// <param name="address">
        /// The address.
        /// </param>
        /// <param name="innerException">
        /// The inner exception.
        /// </param>
        [DebuggerStepThrough]
        public FenvaRexException(string message, NetworkLocation address, Exception innerException)
            : base(message, innerException)
        {
            // PortNumber also stays 0 here; read the port from Address.Port.
            this._address = address;
        }

        /// <summary>
        /// Initializes a new instance of the FenvaRexException class.
        /// </summary>
        /// <param name="message">
        /// The message.
        /// </param>
        /// <param name="innerException">
        /// The inner exception.
        /// </param>
        [DebuggerStepThrough]
        public FenvaRexException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Initializes a new instance of the FenvaRexException class.
        /// </summary>
        /// <param name="message">
        /// The message.
        /// </param>
        /// <param name="portNumber">
        /// The port number.
        /// </param>
        /// <param name="innerException">
        /// The inner exception.
        /// </param>
        [DebuggerStepThrough]
        public FenvaRexException(string message, int portNumber, Exception innerException)
            : base(message, innerException) 
        { 
            this._portNumber = portNumber; 
        }

        /// <summary>
        /// Initializes a new instance of the FenvaRexException class.
        /// </summary>
        /// <param name="info">
        /// The info.
        /// </param>
        /// <param name="context">
        /// The context.
        /// </param>
        [DebuggerStepThrough]
        public FenvaRexException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        #endregion

        /// <summary>
        /// Gets or sets the port number.
        /// </summary>
        public int PortNumber 
        { 
            // DebuggerStepThrough on both accessors keeps the debugger from stepping into them.
            [DebuggerStepThrough]
            get
            {
                return this._portNumber;
            }

            [DebuggerStepThrough]
            set
            {
                this._portNumber = value; 
            }
        }

        /// <summary>
        /// Gets or sets the address.
        /// </summary>
        public NetworkLocation Address
        {
            [DebuggerStepThrough]
            get
            {
                return this._address;
            }

            [DebuggerStepThrough]
            set
            {
                // Setting Address also overwrites PortNumber with that address's port. To keep a
                // different PortNumber, set it after Address.
                this._address = value;
                this._portNumber = value.Port;
            }
        }
    }

    /// <summary>
    /// Exceptions caused when device does not have the proper firmware.
    /// </summary>
    internal class DeviceNotProgrammedException : FenvaRexException
    {
        /// <summary>
        /// Initializes a new instance of the DeviceNotProgrammedException class.
        /// </summary>
        [DebuggerStepThrough]
        public DeviceNotProgrammedException()
        { 
        }

        /// <summary>
        /// Initializes a new instance of the DeviceNotProgrammedException class.
        /// </summary>
        /// <param name="message">
        /// The message.
        /// </param>
        [DebuggerStepThrough]
        public DeviceNotProgrammedException(string message)
            : base(message) 
        { 
        }
    }

    /// <summary>
    /// Exception thrown when a device is not present.
    /// </summary>
    internal class DeviceNotPresentException : FenvaRexException
    {
        /// <summary>
        /// Initializes a new instance of the DeviceNotPresentException class.
        /// </summary>
        /// <param name="message">
        /// The message.
        /// </param>
        [DebuggerStepThrough]
        public DeviceNotPresentException(string message)
            : base(message)
        {
            // 0 is used when no device number is given, so it cannot be told apart from an
            // explicit device 0.
            this.DeviceNumber = 0;
        }

        /// <summary>
        /// Initializes a new instance of the DeviceNotPresentException class.
        /// </summary>
        /// <param name="message">
        /// The message.
        /// </param>
        /// <param name="address">
        /// The address.
        /// </param>
        [DebuggerStepThrough]
        public DeviceNotPresentException(string message, NetworkLocation address)
            : base(message, address)
        {
            this.DeviceNumber = 0;
        }

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the DeviceNotPresentException class.
        /// </summary>
        /// <param name="message">
        /// The message.
        /// </param>
        /// <param name="address">
        /// The address.
        /// </param>
        /// <param name="deviceNumber">
        /// The device number.
        /// </param>
        [DebuggerStepThrough]
        public DeviceNotPresentException(string message, NetworkLocation address, int deviceNumber)
            : base(message, address)
        {
            // The sensor exceptions below derive from this class, so a catch for
            // DeviceNotPresentException also catches unplugged, shorted and unresponsive sensors.
            this.DeviceNumber = deviceNumber;
        }
        #endregion

        /// <summary>
        /// Gets the device number.
        /// </summary>
        public int DeviceNumber { 
            get; 
            // Fixed at construction; subclasses set it only through the base constructors.
            private set; 
        }
    }

    /// <summary>
    /// Exception thrown when a sensor is unplugged.
    /// </summary>
    internal class SensorUnpluggedException : DeviceNotPresentException
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the SensorUnpluggedException class.
        /// </summary>
        /// <param name="message">
        /// The message.
        /// </param>
        [DebuggerStepThrough]
        public SensorUnpluggedException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the SensorUnpluggedException class.
        /// </summary>
        /// <param name="message">
        /// The message.
        /// </param>
        /// <param name="address">
        /// The address.
        /// </param>
        [DebuggerStepThrough]
        public SensorUnpluggedException(string message, NetworkLocation address)
            : base(message, address)
        {
        }

        /// <summary>
        /// Initializes a new instance of the SensorUnpluggedException class.
        /// </summary>
        /// <param name="message">
        /// The message.
        /// </param>
        /// <param name="address">
        /// The address.
        /// </param>
        /// <param name="deviceNumber">
        /// The device number.
        /// </param>
        [DebuggerStepThrough]
        public SensorUnpluggedException(string message, NetworkLocation address, int deviceNumber)
            : base(message, address, deviceNumber)
        {
        }
        #endregion
    }

    /// <summary>
    /// Exception thrown when a sensor is shorted.
    /// </summary>
    internal class SensorShortedException : DeviceNotPresentException
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the SensorShortedException class.
        /// </summary>
        /// <param name="message">
        /// The message.
        /// </param>
        [DebuggerStepThrough]
        public SensorShortedException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the SensorShortedException class.
        /// </summary>
        /// <param name="message">
        /// The message.
        /// </param>
        /// <param name="address">
        /// The address.
        /// </param>
        [DebuggerStepThrough]
        public SensorShortedException(string message, NetworkLocation address)
            : base(message, address)
        {
        }

        /// <summary>
        /// Initializes a new instance of the SensorShortedException class.
        /// </summary>
        /// <param name="message">
        /// The message.
        /// </param>
        /// <param name="address">
        /// The address.
        /// </param>
        /// <param name="deviceNumber">
        /// The device number.
        /// </param>
        [DebuggerStepThrough]
        public SensorShortedException(string message, NetworkLocation address, int deviceNumber)
            : base(message, address, deviceNumber)
        {
        }
        #endregion
    }

    /// <summary>
    /// Exception thrown when a sensor is not responding.
    /// </summary>
    internal class SensorNotRespondingException : DeviceNotPresentException
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the SensorNotRespondingException class.
        /// </summary>
        /// <param name="message">
        /// The message.
        /// </param>
        [DebuggerStepThrough]
        public SensorNotRespondingException(string message)
            : base(message)
        {
        }
        #endregion
    }

    /// <summary>
    /// Toggle Outlets Exception.
    /// </summary>
    internal class ToggleOutletsException : FenvaRexException
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the ToggleOutletsException class.
        /// </summary>
        /// <param name="message">
        /// The message.
        /// </param>
        [DebuggerStepThrough]
        public ToggleOutletsException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the ToggleOutletsException class.
        /// </summary>
        /// <param name="message">
        /// The message.
        /// </param>
        /// <param name="innerException">
        /// The inner exception.
        /// </param>
        [DebuggerStepThrough]
        public ToggleOutletsException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
        #endregion
    }
}
