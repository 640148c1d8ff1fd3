using System;
using System.Collections.Generic;
using System.Globalization;
using NI.USI;

namespace NationalInstruments.VeriStand.UsiApi
{
    /// <summary>
    /// This class contains the necessary properties to work with NI USI Channels.
    /// Wraps the <see cref="NI.USI.Tdm"/> object to maintain state and
    /// simplifies working with NI USI Channels.
    /// </summary>
    internal class UsiChannel
    {
        /// <summary>
        /// Read-mode channels wrap existing data; write-mode channels get their parent, key and
        /// bulk handle from UsiChannelGroup.SetChannels.
        /// </summary>
        private enum UsiChannelOpenMode
        {
            eRead,
            eWrite
        };

        // use the same start time as USI so that the we return a time consistent with what the UI expects to display
        private static readonly DateTime StartTime = new DateTime(1904, 01, 01, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Constructor to wrap NI USI Channel objects.
        /// </summary>
        /// <param name="key">This is the key to be used for this class by NI USI.</param>
        /// <param name="usiChannelGroup">This is the parent <see cref="UsiChannelGroup"/> to the object.</param>
        internal UsiChannel(int key, UsiChannelGroup usiChannelGroup)
        {
            channel = key;
            bulk = 0; //Bulk used only for creating output channels
            parent = usiChannelGroup;
            // This is passed by ref to every SetData and AppendData call, so the library can reuse
            // it across calls on this channel.
            container = 0;  //container is set whenever doing a bulk data access call to the NI USI API

            name = parent.Parent.Usi.ElementGetPropertyValue(channel, "name").ToString();
            object unitStringObject = parent.Parent.Usi.ElementGetPropertyValue(channel, "unit_string");
            // Name now differs from the stored name whenever it had backslashes, so it cannot be
            // used to look the channel up again.
            name = name.Replace('\\', '/');  //replace back slashes with forward slashes as back slashes are not allowed in USI paths

            // Compares the text "System.Object" rather than the type; this is the same unset-value
            // test that GetPropertyValue makes with GetType.
            if (unitStringObject.ToString().Equals("System.Object"))
            {
                unitString = String.Empty;
            }
            else
            {
                unitString = unitStringObject.ToString();
            }

            // dataCount is fixed at construction and is the bound that GetDataInternal checks
            // against.
            parent.Parent.Usi.ChannelGetTypeAndSize(channel, out usiDataType, out dataCount);
            openMode = UsiChannelOpenMode.eRead;
        }

        /// <summary>
        /// Constructor used to create output UsiChannels.
        /// </summary>
        /// <param name="name">This is the name to be given to the UsiChannel.</param>
        /// <param name="usiDataType">This is the NI USI data type of the UsiChannel.</param>
        /// <param name="unitString">This is the NI USI unitString of the UsiChannel.</param>
        internal UsiChannel(string name, tUsiType usiDataType, string unitString)
        {
            this.name = name;
            this.usiDataType = usiDataType;
            this.unitString = unitString;
            // Zero marks the key as unassigned, so the Key setter accepts exactly one non-zero
            // value.
            channel = 0;  //Key is set later in UsiChannelGroup.SetChannels()
            bulk = 0;  //Bulk used only for creating output channels
            parent = null; //Parent is set later in UsiChannelGroup.SetChannels()
            // Tracked locally by SetData and AppendData; nothing re-reads it from the store.
            dataCount = 0;
            container = 0;  //container is set whenever doing a bulk data access call to the NI USI API
            openMode = UsiChannelOpenMode.eWrite;
        }

        #region internal properties

        /// <summary>
        /// Property: Used to get the name of the UsiChannel
        /// </summary>
        public string Name
        {
            get { return name; }
        }

        /// <summary>
        /// Property: Used to get the unitString of the UsiChannel
        /// </summary>
        public string UnitString
        {
            get { return unitString; }
        }

        /// <summary>
        /// Property: Used to get or set the UsiChannelGroup parent property.
        /// </summary>
        public UsiChannelGroup Parent
        {
            get
            {
                return parent;
            }

            set
            {
                if (openMode != UsiChannelOpenMode.eWrite)
                    throw new System.ApplicationException(Properties.Resources.UnavailableMethod);

                if (parent != null)
                    throw new System.ApplicationException(Properties.Resources.AlreadySetChannelParent);

                parent = value;
            }
        }

        /// <summary>
        /// Property: Used to set the key property of the UsiChannel.
        /// </summary>
        public int Key
        {
            set
            {
                if (openMode != UsiChannelOpenMode.eWrite)
                    throw new System.ApplicationException(Properties.Resources.UnavailableMethod);

                // Zero is the "unset" marker, so a channel can never hold zero as a final key.
                if (channel != 0)
                    throw new System.ApplicationException(Properties.Resources.AlreadySetChannelKey);

                channel = value;
            }
        }

        /// <summary>
        /// Property: Used to get the UsiDataType property of the UsiChannel.
        /// </summary>
        public tUsiType UsiDataType
        {
            get { return usiDataType; }
        }

        /// <summary>
        /// Property: Used to get the dataCount property of the UsiChannel.
        /// </summary>
        public ulong DataCount
        {
            get { return dataCount; }
        }

        /// <summary>
        /// Property: Used to set the bulk property of the UsiChannel.
        /// </summary>
        public int Bulk
        {
            get
            {
                // The getter also throws in read mode, which means Set and Append calls on read
                // channels fail before reaching USI.
                if (openMode != UsiChannelOpenMode.eWrite)
                    throw new System.ApplicationException(Properties.Resources.UnavailableMethod);

                return bulk;
            }

            set
            {
                if (openMode != UsiChannelOpenMode.eWrite)
                    throw new System.ApplicationException(Properties.Resources.UnavailableMethod);

                // One-shot: a bulk handle of zero counts as unassigned.
                if (bulk != 0)
                    throw new System.ApplicationException(Properties.Resources.AlreadySetChannelBulkKey);

                bulk = value;
            }
        }

        #endregion internal properties

        #region internal methods

        /// <summary>
        /// Gets the USI properties available for this UsiChannel
        /// </summary>
        /// <exception cref="System.ObjectDisposedException">Thrown if the NI USI store is closed.</exception>
        /// <returns>a string[] of property names available for this channel</returns>
        /// <example>
        ///     string[] propNames = usiChannel.GetPropertyNames();
        /// </example>
        public string[] GetPropertyNames()
        {
            if (parent.Parent.Disposed)
            {
                throw new ObjectDisposedException(Properties.Resources.UsiFileClosed);
            }

            return parent.Parent.Usi.ElementPropertyNames(channel);
        }

        /// <summary>
        /// Gets the value of a USI property
        /// </summary>
        /// <param name="property">a string representing the name of the USI property</param>
        /// <exception cref="System.ArgumentException">Thrown if the property doesn't exist in this channel.</exception>
        /// <exception cref="System.ObjectDisposedException">Thrown if the NI USI store is closed.</exception>
        /// <returns>value for the specified property</returns>
        /// <example>
        ///     string propertyValue = usiChannel.GetPropertyValue("description");
        /// </example>
        public string GetPropertyValue(string property)
        {
            if (parent.Parent.Disposed)
            {
                throw new ObjectDisposedException(Properties.Resources.UsiFileClosed);
            }
            else if (!parent.Parent.Usi.ElementDoesPropertyExist(channel, property))
            {
                throw new ArgumentException(Properties.Resources.PropertyDoesNotExist, property);
            }

            object returnPropertyValue = parent.Parent.Usi.ElementGetPropertyValue(channel, property);
            if (returnPropertyValue.GetType() != typeof(object))
            {
                return returnPropertyValue.ToString();
            }
            else
            {
                return String.Empty;
            }
        }

        /// <summary>
        /// Gets the Waveform Parameters from a channel
        /// </summary>
        /// <param name="waveform_samples">Wf_samples</param>
        /// <param name="waveform_increment" >Wf_increment</param>
        /// <param name="waveform_start_offset">Wf_start_offset</param>
        /// <param name="waveform_xname">Wf_xname</param>
        /// <param name="waveform_xunit_string">Wf_xunit_string</param>
        /// <param name="waveform_time_preference">Wf_time_preference</param>
        /// <param name="waveform_start_time">Wf_start_time</param>
        /// <exception cref="System.ObjectDisposedException">Thrown if the NI USI store is closed.</exception>
        /// <returns>True if the properties can all be successfully read.</returns>
        public bool GetWaveformProperties(out int waveform_samples, out double waveform_increment, out double waveform_start_offset, out string waveform_xname, out string waveform_xunit_string, out string waveform_time_preference, out object waveform_start_time)
        {
            if (parent.Parent.Disposed)
            {
                // Unlike the other methods, the message here is the type name, not the
                // UsiFileClosed resource.
                throw new ObjectDisposedException(this.GetType().FullName);
            }
            return parent.Parent.Usi.ChannelGetWaveFormProperties(channel, out waveform_samples, out waveform_increment, out waveform_start_offset, out waveform_xname, out waveform_xunit_string, out waveform_time_preference, out waveform_start_time);
        }

        /// <summary>
        /// Gets the channel data as a double[] from 
        /// </summary>
        /// <param name="index">the starting index</param>
        /// <param name="count">the number of data points to pull</param>
        /// <returns>
        /// double array of data of the specified type
        /// </returns>
        /// <exception cref="System.InvalidCastException">Thrown if the data cannot be converted to the specified type</exception>
        /// <exception cref="System.IndexOutOfRangeException">Thrown the index is outside of the UsiChannel dataCount range (duplicated in USI).</exception>
        /// <exception cref="System.ArgumentException">Thrown if the count is too large (duplicated in USI).</exception>
        /// <exception cref="System.ObjectDisposedException">Thrown if the NI USI store is closed.</exception>
        /// <example>
        ///     double[] data = usiChannel.GetDataAsDouble(0, usiChannel.DataCount);
        /// </example>
        public double[] GetDataAsDouble(ulong index, ulong count)
        {
            object data = GetDataInternal(index, count);

            // When USI already returns doubles, that array is passed back directly without
            // copying.
            if (data is double[])
            {
                return data as double[];
            }
            else
            {
                try
                {
                    // Sized from count, not from what USI returned, so if fewer values come back
                    // the remaining slots stay zero.
                    double[] returnData = new double[count];
                    // A single point may come back as a scalar rather than an array, so it is
                    // converted directly.
                    if (count == 1)
                    {
                        returnData[0] = ObjectToDouble(data);
                    }
                    else
                    {
                        System.Collections.IEnumerable dataAsIEnumerable = data as System.Collections.IEnumerable;
                        // Data that is not enumerable leaves an all-zero array instead of
                        // throwing.
                        if (null != dataAsIEnumerable)
                        {
                            UInt64 idx = 0;
                            foreach (Object value in dataAsIEnumerable)
                            {
                                // More values than count would throw IndexOutOfRangeException
                                // here; that exception is not wrapped.
                                returnData[idx++] = ObjectToDouble(value);
                            }
                        }
                    }
                    return returnData;
                }
                catch (InvalidCastException)
                {
                    // Only cast failures are rewrapped; FormatException or OverflowException from
                    // Convert pass through unchanged.
                    throw new InvalidCastException(Properties.Resources.InvalidCast);
                }
            }
        }

        /// <summary>
        /// Gets the channel data as an array from 
        /// </summary>
        /// <typeparam name="T">the type to convert the data to</typeparam>
        /// <param name="index">the starting index</param>
        /// <param name="count">the number of data points to pull</param>
        /// <returns>
        /// array of data of the specified type
        /// </returns>
        /// <exception cref="System.InvalidCastException">Thrown if the data cannot be converted to the specified type</exception>
        /// <exception cref="System.IndexOutOfRangeException">Thrown the index is outside of the UsiChannel dataCount range (duplicated in USI).</exception>
        /// <exception cref="System.ArgumentException">Thrown if the count is too large (duplicated in USI).</exception>
        /// <exception cref="System.ObjectDisposedException">Thrown if the NI USI store is closed.</exception>
        /// <example>
        ///     double[] data = usiChannel.GetData<double>(0, usiChannel.DataCount);
        /// </example>
        public T[] GetData<T>(ulong index, ulong count)
        {
            object data = GetDataInternal(index, count);

            if (data is T[])
            {
                // When the runtime element type already matches T, the array is returned as it is.
                return data as T[];
            }
            else
            {
                try
                {
                    T[] returnData = new T[count];
                    if (count == 1)
                    {
                        // The single-point path mirrors GetDataAsDouble: the value may come back
                        // as a scalar rather than an array.
                        returnData[0] = FromObject<T>(data);
                    }
                    else
                    {
                        System.Collections.IEnumerable dataAsIEnumerable = data as System.Collections.IEnumerable;
                        if (null != dataAsIEnumerable)
                        {
                            UInt64 idx = 0;
                            foreach (Object value in dataAsIEnumerable)
                            {
                                returnData[idx++] = FromObject<T>(value);
                            }
                        }
                    }
                    return returnData;
                }
                catch (InvalidCastException)
                {
                    throw new InvalidCastException(Properties.Resources.InvalidCast);
                }
            }
        }

        /// <summary>
        /// Sets the channel data (overwrites any previous data) with a double array.
        /// </summary>
        /// <exception cref="System.ObjectDisposedException">Thrown if the NI USI store is closed.</exception>
        /// <example>
        ///     usiChannel.SetDoubleData(data);
        /// </example>
        public void SetDoubleData(double[] data)
        {
            CheckChannelBeforeWrite();
            // Empty input skips the USI call, so earlier data and dataCount are left untouched
            // rather than cleared.
            if (data.Length > 0)
            {
                parent.Parent.Usi.SetData(ref container, Bulk, data);
                // Count is cast to UInt32 before being widened back to ulong, so this tracks at
                // most 4,294,967,295 points.
                dataCount = (UInt32)data.Length;
            }
        }

        /// <summary>
        /// Sets the channel data (overwrites any previous data) with an int array.
        /// </summary>
        /// <exception cref="System.ObjectDisposedException">Thrown if the NI USI store is closed.</exception>
        /// <example>
        /// 	usiChannel.SetIntData(data);
        /// </example>
        public void SetIntData(Int32[] data)
        {
            CheckChannelBeforeWrite();
            if (data.Length > 0)
            {
                // Bulk is read through its getter, which also enforces write mode.
                parent.Parent.Usi.SetData(ref container, Bulk, data);
                dataCount = (UInt32)data.Length;
            }
        }

        /// <summary>
        /// Sets the channel data (overwrites any previous data) with a long array.
        /// </summary>
        /// <exception cref="System.ObjectDisposedException">Thrown if the NI USI store is closed.</exception>
        /// <example>
        ///     usiChannel.SetLongData(data);
        /// </example>
        public void SetLongData(Int64[] data)
        {
            CheckChannelBeforeWrite();
            if (data.Length > 0)
            {
                parent.Parent.Usi.SetData(ref container, Bulk, data);
                dataCount = (UInt32)data.Length;
            }
        }

        /// <summary>
        /// Sets the channel data (overwrites any previous data) with a string array.
        /// </summary>
        /// <exception cref="System.ObjectDisposedException">Thrown if the NI USI store is closed.</exception>
        /// <example>
        ///     usiChannel.SetStringData(data);
        /// </example>
        public void SetStringData(string[] data)
        {
            CheckChannelBeforeWrite();
            if (data.Length > 0)
            {
                parent.Parent.Usi.SetData(ref container, Bulk, data);
                dataCount = (UInt32)data.Length;
            }
        }

        /// <summary>
        /// Appends the channel data with the specified double array.
        /// </summary>
        /// <exception cref="System.ObjectDisposedException">Thrown if the NI USI store is closed.</exception>
        /// <example>
        ///     usiChannel.AppendDoubleData(data);
        /// </example>
        public void AppendDoubleData(double[] data)
        {
            CheckChannelBeforeWrite();
            if (data.Length > 0)
            {
                parent.Parent.Usi.AppendData(ref container, Bulk, data);
                // Accumulates locally only; if AppendData throws, dataCount is not changed.
                dataCount += (UInt32)data.Length;
            }
        }

        /// <summary>
        /// Appends the channel data with the specified int array.
        /// </summary>
        /// <exception cref="System.ObjectDisposedException">Thrown if the NI USI store is closed.</exception>
        /// <example>
        ///     usiChannel.AppendIntData(data);
        /// </example>
        public void AppendIntData(Int32[] data)
        {
            CheckChannelBeforeWrite();
            if (data.Length > 0)
            {
                parent.Parent.Usi.AppendData(ref container, Bulk, data);
                // Adds the new length to the running count, for example 100 points followed by 50
                // more gives a dataCount of 150.
                dataCount += (UInt32)data.Length;
            }
        }

        /// <summary>
        /// Appends the channel data with the specified long array.
        /// </summary>
        /// <exception cref="System.ObjectDisposedException">Thrown if the NI USI store is closed.</exception>
        /// <example>
        ///     usiChannel.AppendLongData(data);
        /// </example>
        public void AppendLongData(Int64[] data)
        {
            CheckChannelBeforeWrite();
            if (data.Length > 0)
            {
                parent.Parent.Usi.AppendData(ref container, Bulk, data);
                // Same accumulation as the other appends; for long arrays only the element count
                // matters, not the value width.
                dataCount += (UInt32)data.Length;
            }
        }

        /// <summary>
        /// Appends the channel data with the specified string array.
        /// </summary>
        /// <exception cref="System.ObjectDisposedException">Thrown if the NI USI store is closed.</exception>
        /// <example>
        ///     usiChannel.AppendStringData(data);
        /// </example>
        public void AppendStringData(string[] data)
        {
            CheckChannelBeforeWrite();
            if (data.Length > 0)
            {
                parent.Parent.Usi.AppendData(ref container, Bulk, data);
                // Strings are counted one per element, whatever their length.
                dataCount += (UInt32)data.Length;
            }
        }

        /// <summary>
        /// Sets the property and it's value for the channel
        /// </summary>
        /// <param name="propertyName">property name</param>
        /// <param name="value">value for the specified property</param>
        /// <exception cref="System.ApplicationException">Thrown if the property can't be set based on the .usi store's open mode.</exception>
        /// <exception cref="System.ApplicationException">Thrown if the channel group parent hasn't been set.</exception>
        /// <exception cref="System.ArgumentException">Thrown if the name is null or empty.</exception>
        /// <exception cref="System.ObjectDisposedException">Thrown if the NI USI store is closed.</exception>
        /// <example>
        /// This example sets the description property of a UsiChannel object.
        /// <code>
        /// usiChannel.SetStringProperty("hd_md_description", "Software Truth");
        /// </code>
        /// </example>
        public void SetStringProperty(string propertyName, string value)
        {
            // This enforces write mode, a set parent and an open file; the key is not checked, so
            // a channel not yet created passes zero.
            CheckChannelBeforeWrite();

            parent.Parent.Usi.ElementSetStringProperty(channel, propertyName, value);
        }

        #endregion internal methods

        #region private methods

        /// <summary>
        /// Convert from an object to a double.
        /// </summary>
        /// <param name="theObject">Value to convert</param>
        /// <returns>Value expressed as a double</returns>
        private static double ObjectToDouble(object theObject)
        {
            double r;
            // Dates are turned into seconds since the 1904 UTC epoch; for example, 1904-01-02
            // 00:00 UTC gives 86400.
            if (theObject is DateTime)
            {
                DateTime time = (DateTime) theObject;
                // Both sides are converted to UTC, so a Local or Unspecified DateTime is shifted
                // by the machine's time zone first.
                TimeSpan ts = time.ToUniversalTime() - StartTime.ToUniversalTime();
                r = ts.TotalSeconds;
            }
            else
            {
                // Make sure the format provider of the converted value
                // is English/US in case the file was written by the USI TDM writer
                NumberFormatInfo nfi = new NumberFormatInfo{NumberDecimalSeparator = "."};
                // Non-convertible values throw InvalidCastException, which the callers rewrap; a
                // bad string throws FormatException instead.
                r = (double) Convert.ChangeType(theObject, typeof(double), nfi);
            }
            return r;
        }

        /// <summary>
        /// Convert from an object to the specified value
        /// </summary>
        /// <param name="theObject">Value to convert</param>
        /// <returns>Value expressed as the specified type</returns>
        private static T FromObject<T>(object theObject)
        {
            T r;
            if (theObject is DateTime)
            {
                DateTime time = (DateTime)theObject;
                TimeSpan ts = time.ToUniversalTime() - StartTime.ToUniversalTime();
                // Dates pass through seconds since the epoch as a double before reaching T, so
                // converting to an integer T rounds them.
                r = (T) Convert.ChangeType(ts.TotalSeconds, typeof (T),
                                           CultureInfo.InvariantCulture);
            }
            else
            {
                // Invariant culture is used here, while ObjectToDouble builds a custom
                // NumberFormatInfo, so the two paths may differ on group separators.
                r = (T) Convert.ChangeType(theObject, typeof (T),
                                           CultureInfo.InvariantCulture);    
            }
            return r;
        }

        /// <summary>
        /// Returns the raw NI TDM/USI data for the specified index and amount of points
        /// that clients can convert in the GetData* methods.
        /// </summary>
        /// <exception cref="System.ObjectDisposedException">Thrown if the NI USI store is closed.</exception>
        private object GetDataInternal(ulong index, ulong count)
        {
            if (parent.Parent.Disposed)
            {
                throw new ObjectDisposedException(Properties.Resources.UsiFileClosed);
            }

            // Returns an empty double[] whatever T is; GetData<T> then finds it is not a T[] and
            // builds an empty array of its own.
            if (count == 0)
            {  //don't waste time logging a USI error
                return new double[0];
            }

            // Checked after the zero-count shortcut, so an empty channel still accepts count 0 at
            // any index.
            if (index >= dataCount)
            {
                throw new IndexOutOfRangeException(Properties.Resources.StartIndexOutOfRange);
            }

            // Written as index + count; values near ulong.MaxValue wrap around, since the code is
            // unchecked.
            if (index + count > dataCount)
            {
                throw new ArgumentException(Properties.Resources.CountOutOfRange);
            }

            return parent.Parent.Usi.ChannelGetValues(channel, index, count);
        }

        /// <summary>
        /// Confirms the channel is valid before attempting a write
        /// </summary>
        private void CheckChannelBeforeWrite()
        {
            // The order matters: mode first, then the parent, then disposal, because the disposal
            // check dereferences the parent.
            if (openMode != UsiChannelOpenMode.eWrite)
            {
                throw new ApplicationException(Properties.Resources.UnavailableMethod);
            }
            
            if (parent == null)
            {
                throw new ApplicationException(Properties.Resources.CNParentMustBeSetFirst);
            }
            
            if (parent.Parent.Disposed)
            {
                throw new ObjectDisposedException(Properties.Resources.UsiFileClosed);
            }
        }
        #endregion

        #region members
        /// <summary>
        /// Private member variable to store the key for the UsiChannel
        /// </summary>
        private int channel;

        /// <summary>
        /// Private member variable to store the bulk data access key for the UsiChannel
        /// </summary>
        private int bulk;

        /// <summary>
        /// Private member variable to store the number of data points in the UsiChannel
        /// </summary>
        private ulong dataCount;

        /// <summary>
        /// Private member variable to store the NI USI data type of the UsiChannel
        /// </summary>
        private tUsiType usiDataType;

        /// <summary>
        /// Private member variable to store the parent property
        /// </summary>
        private UsiChannelGroup parent;

        /// <summary>
        /// Private member variable to store the name of the UsiChannel
        /// </summary>
        private string name;

        /// <summary>
        /// Private member variable to store the unit string of the UsiChannel
        /// </summary>
        private string unitString;

        /// <summary>
        /// Current channel open mode.
        /// </summary>
        private UsiChannelOpenMode openMode;

        /// <summary>
        /// Bulk data container memory - so that the tdm_BulkDataAccessBegin 
        /// and tdm_BulkDataAccessEnd functions can operate more quickly.
        /// </summary>
        private int container;
        #endregion
    }

}
