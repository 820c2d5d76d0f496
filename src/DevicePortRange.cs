/*
 * Stores a scan range of device ports as a configuration element with its connection type and
 * start and end addresses. This base neither enumerates nor tests membership; subclasses supply
 * that. Cloning rebuilds the matching subclass through DevicePortRangeFactory from the connection
 * type.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Collections;

namespace BranoRa
{
    public class DevicePortRange : ConfigurationElement, ICloneable, IEnumerable
    {
        [ConfigurationProperty("Connection", IsRequired = true)]
        public DevicePort.ConnectionType Connection
        {
            get
            {
                return (DevicePort.ConnectionType)this["Connection"];
            }
            private set
            {
                this["Connection"] = value;
            }
        }
        [ConfigurationProperty("StartAddress", IsRequired = true)]
        public string StartAddress
        {
            get
            {
                return (string)this["StartAddress"];
            }
            protected set
            {
                this["StartAddress"] = value;
            }
        }
        [ConfigurationProperty("EndAddress", IsRequired = true)]
        public string EndAddress
        {
            get
            {
                return (string)this["EndAddress"];
            }
            protected set
            {
                this["EndAddress"] = value;
            }
        }

        /// <summary>
        /// The base range cannot be enumerated, so a range built with the public parameterless
        /// constructor throws here.
        /// </summary>
        public virtual IEnumerator GetEnumerator()
        {
            throw new NotImplementedException();
        }

        // Deep Copy
        public object Clone()
        {
            // The copy is a new subclass instance built from the stored values; for IP ranges the
            // factory uses only StartAddress.
            return DevicePortRangeFactory.GetDevicePortRange(this);
        }

        /// <summary>
        /// Ranges are equal only when their runtime types match and connection, start and end
        /// address are all equal, so a DeviceIPPortRange never equals a plain DevicePortRange
        /// holding the same values.
        /// </summary>
        public override bool Equals(Object compareTo)
        {
            //Check to see if compareTo is null 

            if (this == null)
            {
                if (compareTo != null) return false;
                else return true;
            }
            else if (compareTo == null) return false;
            //Check to see if compareTo is of the same type 
            else if (compareTo.GetType() != this.GetType()) return false;
            else
            {
                DevicePortRange other = (DevicePortRange)compareTo;
                return (Connection == other.Connection
                   && StartAddress == other.StartAddress
                   && EndAddress == other.EndAddress
                   );
            }
        }

        public DevicePortRange DeepCopy()
        {
            return (DevicePortRange)this.Clone();
        }

        public DevicePortRange()
        {
        }
        /// <summary>
        /// Connection's setter is private, so a range's connection type is fixed through this
        /// constructor.
        /// </summary>
        protected DevicePortRange(DevicePort.ConnectionType connection, string start_address, string end_address)
        {
            Connection = connection;
            StartAddress = start_address;
            EndAddress = end_address;
        }

        /// <summary>
        /// The base accepts no further addresses and returns false.
        /// </summary>
        public virtual bool AddNextAddress(string next_address)
        {
            return false;
        }
        public virtual bool ContainsAddress(DevicePort device_port)
        {
            throw new NotImplementedException();
        }
        /// <summary>
        /// Zero means the poll thread may rescan the range as soon as its previous scan finishes.
        /// </summary>
        public virtual double SecondsToWait
        {
            get
            {
                return 0;
            }
        }
    }
}
