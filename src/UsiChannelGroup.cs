using System;
using NI.USI;

namespace NationalInstruments.VeriStand.UsiApi
{
    /// <summary>
    /// This class contains the necessary properties to works with NI USI Channel Groups. Wraps the <see cref="NI.USI.Tdm"/>
    /// object to maintain state and simplifies working with NI USI Channel Groups.
    /// </summary>
    internal class UsiChannelGroup
    {
        /// <summary>
        /// Read mode wraps elements already in an opened file; write mode builds new groups whose
        /// key, parent and matrix are filled in once, later.
        /// </summary>
        private enum UsiChannelGroupOpenMode
        {
            eRead,
            eWrite
        };

        /// <summary>
        /// Constructor to wrap NI USI Channel Group objects.
        /// </summary>
        /// <param name="key">This is the key to be used for this class by NI USI.</param>
        /// <param name="usiFile">This is the parent <see cref="UsiFile"/> to the object.</param>
        internal UsiChannelGroup(int key, UsiFile usiFile)
        {
            channelGroup = key;
            // Stays zero in read mode; in write mode it is set exactly once by
            // UsiFile.SetChannelGroups.
            matrix = 0; //Matrix used only for creating output channel groups
            parent = usiFile;
            // ToString is called on the result, so a missing name throws a NullReferenceException
            // here.
            name = parent.Usi.ElementGetPropertyValue(channelGroup, "name").ToString();
            // Channel keys are captured once at construction, so channels added afterwards are not
            // seen by GetChannels.
            keyArray = parent.Usi.ElementGetRelations(channelGroup, "channels");
            size = keyArray.Length;
            openMode = UsiChannelGroupOpenMode.eRead;
        }

        /// <summary>
        /// Constructor used to create output UsiChannelGroups.
        /// </summary>
        internal UsiChannelGroup(string name)
        {
            this.name = name;
            // Zero means "not assigned yet"; the Key setter refuses any second assignment once
            // this is non-zero.
            channelGroup = 0;
            matrix = 0; //Matrix used only for creating output channel groups
            size = 0;
            keyArray = new int[0];
            // Left null so the Parent setter can be called exactly once; SetChannels and
            // SetStringProperty throw until it is set.
            parent = null;
            openMode = UsiChannelGroupOpenMode.eWrite;
        }

        #region internal properties

        /// <summary>
        /// Property: Used to get the name of the channel group.
        /// </summary>
        public string Name
        {
            get { return name; }
        }

        /// <summary>
        /// Property: Used to access the size of the channel group.
        /// </summary>
        public int Size
        {
            get { return size; }
        }

        /// <summary>
        /// Property: Used to access the UsiFile parent of the channel group.
        /// </summary>
        public UsiFile Parent
        {
            get
            {
                return parent;
            }

            set
            {
                // Read-mode groups get their parent from the constructor and must not be
                // re-parented.
                if (openMode != UsiChannelGroupOpenMode.eWrite)
                    throw new System.ApplicationException(Properties.Resources.UnavailableMethod);

                // The parent may be assigned only once, which keeps the group bound to a single
                // file.
                if (parent != null)
                    throw new System.ApplicationException(Properties.Resources.AlreadySetChannelGroupParent);

                parent = value;
            }
        }

        /// <summary>
        /// Property: Used to access the key of the channel group.
        /// </summary>
        public int Key
        {
            set
            {
                if (openMode != UsiChannelGroupOpenMode.eWrite)
                    throw new System.ApplicationException(Properties.Resources.UnavailableMethod);

                // Zero is the unassigned marker, so a key of zero can be replaced, while any other
                // key is final.
                if (channelGroup != 0)
                    throw new System.ApplicationException(Properties.Resources.AlreadySetChannelGroupKey);

                channelGroup = value;
            }
        }

        /// <summary>
        /// Property: Used to access the matrix of the channel group.
        /// </summary>
        public int Matrix
        {
            get
            {
                // Reading is also rejected in read mode, because a matrix exists only for groups
                // being created.
                if (openMode != UsiChannelGroupOpenMode.eWrite)
                    throw new System.ApplicationException(Properties.Resources.UnavailableMethod);

                return matrix;
            }

            set
            {
                if (openMode != UsiChannelGroupOpenMode.eWrite)
                    throw new System.ApplicationException(Properties.Resources.UnavailableMethod);

                // One-shot assignment: once a non-zero matrix is set, any further set throws.
                if (matrix != 0)
                    throw new System.ApplicationException(Properties.Resources.AlreadySetChannelGroupMatrixKey);

                matrix = value;
            }
        }

        #endregion internal properties

        #region internal methods

        /// <summary>
        /// Method: Used to get the channels in the channel group.
        /// </summary>
        /// <returns></returns>
        public UsiChannel[] GetChannels()
        {
            // The parent is never null in read mode, because the read constructor always receives
            // a file.
            if (parent.Disposed)
            {
                throw new ObjectDisposedException(Properties.Resources.UsiFileClosed);
            }
            // A write-mode group has no keys to wrap, so listing its channels is refused.
            if (openMode != UsiChannelGroupOpenMode.eRead)
            {
                throw new ApplicationException(Properties.Resources.UnavailableMethod);
            }

            // Builds new wrapper objects on every call; each one reads its name, unit and size
            // from the store.
            UsiChannel[] usiChannels = new UsiChannel[size];
            for (int i = 0; i < size; i++)
            {
                usiChannels[i] = new UsiChannel(keyArray[i], this);
            }
            return usiChannels;
        }

        /// <summary>
        /// Method: Used to set the channels in the channel group.
        /// </summary>
        /// <param name="usiChannels">This is an array of UsiChannels to be written to the channel group.</param>
        public void SetChannels(UsiChannel[] usiChannels)
        {
            // The parent is checked first because CreateChannel needs parent.Usi; without this
            // check the next line would fail with a NullReferenceException.
            if (parent == null)
            {
                throw new ApplicationException(Properties.Resources.CGParentMustBeSetFirst);
            }
            if (parent.Disposed)
            {
                throw new ObjectDisposedException(Properties.Resources.UsiFileClosed);
            }
            if (openMode != UsiChannelGroupOpenMode.eWrite)
            {
                throw new ApplicationException(Properties.Resources.UnavailableMethod);
            }
            if (size > 0)
            {
                throw new ApplicationException(Properties.Resources.AlreadySetChannels);
            }

            size = usiChannels.Length;

            // The key array is replaced before the loop runs, so an exception part-way through
            // leaves later entries at zero.
            keyArray = new int[usiChannels.Length];
            for (int i = 0; i < usiChannels.Length; i++)
            {
                int bulk = 0;
                // Channels are created under the group's matrix, so the Matrix setter must have
                // been called first, which SetChannelGroups does.
                parent.Usi.CreateChannel(Matrix, usiChannels[i].Name, usiChannels[i].UsiDataType, out keyArray[i], out bulk);
                // The unit is attached through the bulk handle returned by CreateChannel, not
                // through the channel key.
                parent.Usi.SetChannelUnit(bulk, usiChannels[i].UnitString);
                // Parent, Key and Bulk are all one-shot setters, so passing a channel that is
                // already assigned throws here, after the channel was already created in the
                // store.
                usiChannels[i].Parent = this;
                usiChannels[i].Key = keyArray[i];
                usiChannels[i].Bulk = bulk;
            }
        }

        /// <summary>
        /// Gets the USI properties available for this channel group
        /// </summary>
        /// <exception cref="System.ObjectDisposedException">Thrown if the NI USI store is closed.</exception>
        /// <returns>a string[] of property names available for this channel group</returns>
        /// <example>
        ///     string[] propNames = usiChannelGroup.GetPropertyNames();
        /// </example>
        public string[] GetPropertyNames()
        {
            if (parent.Disposed)
            {
                throw new ObjectDisposedException(Properties.Resources.UsiFileClosed);
            }

            // No mode check, so this also works on write-mode groups once a parent exists; with no
            // parent it throws NullReferenceException.
            return parent.Usi.ElementPropertyNames(channelGroup);
        }

        /// <summary>
        /// Gets the value of a USI property
        /// </summary>
        /// <param name="property">a string representing the name of the USI property</param>
        /// <exception cref="System.ArgumentException">Thrown if the property doesn't exist in this channel group.</exception>
        /// <exception cref="System.ObjectDisposedException">Thrown if the NI USI store is closed.</exception>
        /// <returns>value for the specified property</returns>
        /// <example>
        ///     string propertyValue = usiChannelGroup.GetPropertyValue("hd_start_time");
        /// </example>
        public string GetPropertyValue(string property)
        {
            if (parent.Disposed)
            {
                throw new ObjectDisposedException(Properties.Resources.UsiFileClosed);
            }
            else if (!parent.Usi.ElementDoesPropertyExist(channelGroup, property))
            {
                throw new ArgumentException(Properties.Resources.PropertyDoesNotExist, property);
            }

            object returnPropertyValue = parent.Usi.ElementGetPropertyValue(channelGroup, property);
            // USI appears to report an unset value as a bare object; that case is returned as an
            // empty string rather than the text "System.Object".
            if (returnPropertyValue.GetType() != typeof(object))
            {
                return returnPropertyValue.ToString();
            }
            else
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Sets the property and it's value for the channel group
        /// </summary>
        /// <param name="propertyName">property name</param>
        /// <param name="value">value for the specified property</param>
        /// <exception cref="System.ApplicationException">Thrown if the property can't be set based on the .usi store's open mode.</exception>
        /// <exception cref="System.ApplicationException">Thrown if the channel group parent hasn't been set.</exception>
        /// <exception cref="System.ArgumentException">Thrown if the name is null or empty.</exception>
        /// <exception cref="System.ObjectDisposedException">Thrown if the NI USI store is closed.</exception>
        /// <example>
        /// This example sets the description property of a UsiChannelGroup object.
        /// <code>
        /// usiChannelGroup.SetStringProperty("hd_md_description", "Software Truth");
        /// </code>
        /// </example>
        public void SetStringProperty(string propertyName, string value)
        {
            // The mode is checked before the parent, so read-mode groups get UnavailableMethod
            // even though their parent is set.
            if (openMode != UsiChannelGroupOpenMode.eWrite)
            {
                throw new ApplicationException(Properties.Resources.UnavailableMethod);
            }
            else if (parent == null)
            {
                throw new ApplicationException(Properties.Resources.CGParentMustBeSetFirst);
            }
            else if (parent.Disposed)
            {
                throw new ObjectDisposedException(Properties.Resources.UsiFileClosed);
            }

            parent.Usi.ElementSetStringProperty(channelGroup, propertyName, value);
        }

        #endregion internal methods

        #region members
        /// <summary>
        /// Holds the key to the channel group
        /// </summary>
        private int channelGroup;

        /// <summary>
        /// Holds the key to the channel group when it is in write mode
        /// </summary>
        private int matrix;

        /// <summary>
        /// Holds the size of the channel group, aka the number of channels
        /// </summary>
        private int size;

        /// <summary>
        /// This is managed in the UsiFile class.
        /// This is an array of UsiChannel keys.
        /// </summary>
        private int[] keyArray;

        /// <summary>
        /// Parent of the channel group.
        /// </summary>
        private UsiFile parent;

        /// <summary>
        /// Name of the channel group.
        /// </summary>
        private string name;

        /// <summary>
        /// Current channel group open mode.
        /// </summary>
        private UsiChannelGroupOpenMode openMode;
        #endregion members
    }
}
