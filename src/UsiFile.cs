using System;
using System.Globalization;
using NI.USI;

namespace NationalInstruments.VeriStand.UsiApi
{
    /// <summary>
    /// This class contains the necssary properties to work with NI USI Files. Wraps the <see cref="NI.USI.Tdm"/> object
    /// to maintain state and simplifies working with NI USI files.
    /// </summary>
    internal class UsiFile : IDisposable
    {
        /// <summary>
        /// Constructor to wrap NI USI Tdm objects and establish how they are accessed initially
        /// </summary>
        /// <param name="filePath">This is path to the USI file</param>
        /// <param name="storeType">This is the type of USI file, "TDM" is currently the only supported/known store type.</param>
        /// <param name="openMode">This is the method of opening a USI file.</param>
        public UsiFile(string filePath, string storeType, tUsiOpenMode openMode)
        {
            isOpen = false;
            // The setter rejects every mode except READ and CREATE_OR_REPLACE before the file is
            // touched.
            UsiOpenMode = openMode;
            this.storeType = storeType;

            // The path must be non-empty and must have an extension; it is then made absolute
            // against the current directory.
            String fullPath = CheckIfValidFilePath(filePath);

            if (storeType == null)
            {
                throw new ArgumentNullException(Properties.Resources.NullStoreType);
            }
            else if (storeType.Equals(String.Empty))
            {
                throw new ArgumentException(Properties.Resources.EmptyStoreType);
            }

            // Created after validation and closed on any failure below, so no caller is left
            // without a reference to an open Tdm.
            usi = new Tdm(clientId);
            try
            {
                usi.Open(fullPath, storeType, openMode, out store, out root);
                isOpen = true;
                disposed = false;
                // Only read mode reads the name and timestamp; ReadFileTimestamp needs disposed to
                // be false, which was set just above.
                if (openMode == tUsiOpenMode.eUSI_OPENMODE_READ)
                {
                    name = usi.ElementGetPropertyValue(root, "name").ToString();
                    keyArray = usi.ElementGetRelations(root, "channelgroups");
                    size = keyArray.Length;
                    fileTimestamp = ReadFileTimestamp();
                }
                else if (openMode == tUsiOpenMode.eUSI_OPENMODE_CREATE_OR_REPLACE)
                {
                    name = string.Empty;
                    keyArray = new int[0];
                    size = 0;
                }

                // This runs for both modes, replacing the keys set above, so a replaced file
                // reports whatever groups USI shows after opening.
                keyArray = usi.ElementGetRelations(root, "channelgroups");
                size = keyArray.Length;
            }
            catch (ApplicationException)
            {
                usi.Close();
                throw new ArgumentException(Properties.Resources.InvalidUsiFile, filePath);
            }
            catch
            {
                usi.Close();
                throw;
            }
        }

        /// <summary>
        /// Constructor to wrap NI USI Tdm objects and establish how they are accessed initially
        /// </summary>
        /// <param name="filePath">This is path to the USI file</param>
        /// <param name="openMode">This is the method of opening a USI file</param>
        public UsiFile(string filePath, tUsiOpenMode openMode)
        {
            isOpen = false;
            UsiOpenMode = openMode;

            String fullPath = CheckIfValidFilePath(filePath);

            usi = new Tdm(clientId);
            try
            {
                // The store type is detected by USI and written back into storeType.
                usi.Open(fullPath, out storeType, openMode, out store, out root);
                isOpen = true;
                disposed = false;
                if (openMode == tUsiOpenMode.eUSI_OPENMODE_READ)
                {
                    name = usi.ElementGetPropertyValue(root, "name").ToString();
                    keyArray = usi.ElementGetRelations(root, "channelgroups");
                    size = keyArray.Length;
                    fileTimestamp = ReadFileTimestamp();
                }
                else if (openMode == tUsiOpenMode.eUSI_OPENMODE_CREATE_OR_REPLACE)
                {
                    name = string.Empty;
                    keyArray = new int[0];
                    size = 0;
                }
            }
            catch (ApplicationException)
            {
                usi.Close();
                // Unlike the other constructor, the error names the full path rather than the path
                // the caller gave.
                throw new ArgumentException(Properties.Resources.InvalidUsiFile, fullPath);
            }
            catch
            {
                usi.Close();
                throw;
            }
        }

        #region internal properties

        /// <summary>
        /// Property: Used to get the size (number of channel groups) of the USI file.
        /// </summary>
        public int Size
        {
            get { return size; }
        }

        /// <summary>
        /// Property: Used to check if the USI file is currently accessible.
        /// </summary>
        public bool IsOpen
        {
            get { return isOpen; }
        }

        /// <summary>
        /// Property: Used to get the name of the USI file.
        /// </summary>
        public string Name
        {
            get { return name; }
        }

        /// <summary>
        /// Property: This represents the timestamp of the USI file, in seconds since the USI epoch.
        /// </summary>
        public double FileTimestamp
        {
            get
            {
                return fileTimestamp;
            }

            set
            {
                // Setting the timestamp writes through to the root immediately, so it is allowed
                // only when creating a file.
                if (UsiOpenMode != tUsiOpenMode.eUSI_OPENMODE_CREATE_OR_REPLACE)
                    throw new System.ApplicationException(Properties.Resources.UnavailableMethod);

                fileTimestamp = value;
                // The value is seconds since the 1904 UTC epoch, the same unit ReadFileTimestamp
                // returns.
                usi.SetFileTime(root, value);
            }
        }

        /// <summary>
        /// Property: Used to set the access mode for USI.
        /// </summary>
        internal tUsiOpenMode UsiOpenMode
        {
            get { return usiOpenMode; }
            set
            {
                if (value == tUsiOpenMode.eUSI_OPENMODE_READ || value == tUsiOpenMode.eUSI_OPENMODE_CREATE_OR_REPLACE)
                {
                    usiOpenMode = value;
                }
                else
                {
                    throw new ApplicationException(Properties.Resources.UnsupportedOpenMode);
                }
            }
        }

        /// <summary>
        /// Property: Used to get the wrapped <see cref="NI.USI.Tdm"/> property.
        /// </summary>
        /// <value>The USI.</value>
        internal Tdm Usi
        {
            get { return usi; }
        }

        /// <summary>
        /// Property: True means the usi store is closed.
        /// </summary>
        internal bool Disposed
        {
            get { return disposed; }
        }

        /// <summary>
        /// Property: The type of USI store to open.
        /// </summary>
        internal string StoreType
        {
            get { return storeType; }
        }
        #endregion internal properties

        #region public static methods
        /// <summary>
        /// Retrieves the list of data plugins from the NI USI library
        /// </summary>
        /// <returns>Returns an array of data plugins from the NI USI library</returns>
        public static UsiDataPlugin[] GetDataPlugins()
        {
            UsiDataPlugin[] usiDataPlugins;
            // A separate short-lived Tdm is used, so listing plugins does not need an open file;
            // the results are copied before it is disposed.
            using (Tdm usi = new Tdm(clientId))
            {
                DataPlugin[] nativeDataPlugins = usi.GetDataPlugins();
                int size = nativeDataPlugins.Length;
                usiDataPlugins = new UsiDataPlugin[size];

                for (int i = 0; i < size; i++)
                {
                    usiDataPlugins[i] = new UsiDataPlugin(nativeDataPlugins[i]);
                }
            }

            return usiDataPlugins;
        }
        #endregion public static methods

        #region internal methods

        /// <summary>
        /// Retrieves the channel groups in the NI .usi file.
        /// </summary>
        /// <returns>UsiChannelGroup[] containing the back wrapped channel groups</returns>
        /// <exception cref="System.ObjectDisposedException">Thrown if the NI USI store is closed.</exception>
        /// <exception cref="System.ApplicationException">Thrown if the NI USI store is open but not for reading.</exception>
        public UsiChannelGroup[] GetChannelGroups()
        {
            if (disposed)
            {
                throw new ObjectDisposedException(Properties.Resources.UsiFileClosed);
            }
            else if (UsiOpenMode != tUsiOpenMode.eUSI_OPENMODE_READ)
            {
                throw new ApplicationException(Properties.Resources.UnavailableMethod);
            }

            // Uses the keys captured when the file was opened; each call builds new group
            // wrappers.
            UsiChannelGroup[] usiChannelGroups = new UsiChannelGroup[size];
            for (int i = 0; i < size; i++)
            {
                usiChannelGroups[i] = new UsiChannelGroup(keyArray[i], this);
            }
            return usiChannelGroups;
        }

        /// <summary>
        /// Sets the channel groups in the NI .usi file.
        /// </summary>
        /// <param name="usiChannelGroups">This is the array of UsiChannelGroups to be written.</param>
        /// <exception cref="System.ObjectDisposedException">Thrown if the NI USI store is closed.</exception>
        /// <exception cref="System.ApplicationException">Thrown if the NI USI store is open but not for writing.</exception>
        public void SetChannelGroups(UsiChannelGroup[] usiChannelGroups)
        {
            if (disposed)
            {
                throw new ObjectDisposedException(Properties.Resources.UsiFileClosed);
            }
            else if (UsiOpenMode != tUsiOpenMode.eUSI_OPENMODE_CREATE_OR_REPLACE)
            {
                throw new ApplicationException(Properties.Resources.UnavailableMethod);
            }
            else if (size > 0)
            {
                throw new ApplicationException(Properties.Resources.AlreadySetChannelGroups);
            }

            // Size is set before the loop runs, so a failure part-way through still blocks a
            // second call.
            size = usiChannelGroups.Length;
            keyArray = new int[size];

            for (int i = 0; i < size; i++)
            {
                int matrix = 0;
                usi.CreateChannelGroup(root, usiChannelGroups[i].Name, out keyArray[i], out matrix);
                // Parent, then Key, then Matrix: each is a one-shot setter, and SetChannels later
                // needs both the parent and the matrix.
                usiChannelGroups[i].Parent = this;
                usiChannelGroups[i].Key = keyArray[i];
                usiChannelGroups[i].Matrix = matrix;
            }
        }

        /// <summary>
        /// Commits the transaction to disk - data will be lost if not committed.
        /// </summary>
        public void CommitTransaction()
        {
            if (disposed)
            {
                throw new ObjectDisposedException(Properties.Resources.UsiFileClosed);
            }
            else if (UsiOpenMode != tUsiOpenMode.eUSI_OPENMODE_CREATE_OR_REPLACE)
            {
                throw new ApplicationException(Properties.Resources.UnavailableMethod);
            }
            
            // Nothing is written to disk until this runs; Close does not commit.
            usi.CommitTransaction(store);
        }

        /// <summary>
        /// Gets the list of available USI property names in the NI .usi file.
        /// </summary>
        /// <returns>string[] array containing the list of available property names in the current NI USI file</returns>
        /// <exception cref="System.ObjectDisposedException">Thrown if the NI USI store is closed.</exception>
        public string[] GetPropertyNames()
        {
            if (disposed)
            {
                throw new ObjectDisposedException(Properties.Resources.UsiFileClosed);
            }

            return usi.ElementPropertyNames(root);
        }

        /// <summary>
        /// Closes the NI .usi file.
        /// </summary>
        public void Close()
        {
            // Disposing does not commit, so data that was not committed is lost here.
            this.Dispose(true);
            isOpen = false;
        }

        /// <summary>
        /// Gets the value of a USI property
        /// </summary>
        /// <param name="property">a string representing the name of the USI property</param>
        /// <exception cref="System.ArgumentException">Thrown if the property doesn't exist in this NI USI file.</exception>
        /// <exception cref="System.ObjectDisposedException">Thrown if the NI USI store is closed.</exception>
        /// <returns>value for the specified property</returns>
        /// <example>
        ///     string propertyValue = usiFile.GetPropertyValue("si_tx_name");
        /// </example>
        public string GetPropertyValue(string property)
        {
            if (disposed)
            {
                throw new ObjectDisposedException(Properties.Resources.UsiFileClosed);
            }

            if (!usi.ElementDoesPropertyExist(root, property))
            {
                throw new ArgumentException(Properties.Resources.PropertyDoesNotExist, property);
            }

            object returnPropertyValue = usi.ElementGetPropertyValue(root, property);
            // An unset value comes back as a bare object and maps to an empty string rather than
            // the text "System.Object".
            if (returnPropertyValue.GetType() != typeof(object))
            {
                return returnPropertyValue.ToString();
            }
            return string.Empty;
        }

        /// <summary>
        /// Like GetPropertyValue, but it returns false when the property is missing or unset, and
        /// formats dates invariantly so that DateTime.Parse can read them back.
        /// </summary>
        public bool TryGetPropertyValue(string property, out string propertyValue)
        {
            propertyValue = string.Empty;
            if (disposed)
            {
                throw new ObjectDisposedException(Properties.Resources.UsiFileClosed);
            }

            if (!usi.ElementDoesPropertyExist(root, property))
            {
                return false;
            }

            object returnPropertyValue = usi.ElementGetPropertyValue(root, property);
            if (returnPropertyValue.GetType() != typeof(object))
            {
                // The fixed invariant format keeps the round trip through ReadFileTimestamp
                // independent of culture; for example 01/02/1904 00:00:00.000 becomes 86400
                // seconds.
                var date = returnPropertyValue as DateTime?;
                if (date != null)
                {
                    //required to use InvariantCulture for invariant datetime format
                    propertyValue = ((DateTime)date).ToString("MM/dd/yyyy HH:mm:ss.fff", CultureInfo.InvariantCulture);
                }
                else
                {
                    propertyValue = returnPropertyValue.ToString();
                }
            }
            else
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Sets the property and it's value for the file
        /// </summary>
        /// <param name="propertyName">property name</param>
        /// <param name="value">value for the specified property</param>
        /// <exception cref="System.ApplicationException">Thrown if the property can't be set based on the .usi store's open mode.</exception>
        /// <exception cref="System.ArgumentException">Thrown if the name is null or empty.</exception>
        /// <exception cref="System.ObjectDisposedException">Thrown if the NI USI store is closed.</exception>
        /// <example>
        /// This example sets the comment property of a UsiFile object.
        /// <code>
        /// usiFile.SetStringProperty("hd_md_comment", "My description test here");
        /// </code>
        /// </example>
        public void SetStringProperty(string propertyName, string value)
        {
            // Unlike the other methods, the mode is checked before disposal, so a closed read file
            // reports UnavailableMethod.
            if (usiOpenMode != tUsiOpenMode.eUSI_OPENMODE_CREATE_OR_REPLACE)
            {
                throw new ApplicationException(Properties.Resources.UnavailableMethod);
            }
            else if (disposed)
            {
                throw  new ObjectDisposedException(Properties.Resources.UsiFileClosed);
            }

            usi.ElementSetStringProperty(root, propertyName, value);
        }
        #endregion internal methods

        #region public methods

        /// <summary>
        /// Implement IDisposable.
        /// Do not make this method virtual.
        /// A derived class should not be able to override this method.
        /// </summary>
        public void Dispose()
        {
            // Dispose and Close can be called repeatedly; only the first call closes the Tdm.
            this.Dispose(true);
        }

        #endregion public methods

        #region protected methods

        /// <summary>
        /// Dispose(bool disposing) executes in two distinct scenarios.
        /// If disposing equals true, the method has been called directly
        /// or indirectly by a user's code. Managed and unmanaged resources
        /// can be disposed.
        /// If disposing equals false, the method has been called by the
        /// runtime from inside the finalizer and you should not reference
        /// other objects. Only unmanaged resources can be disposed.
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            // Check to see if Dispose has already been called.
            if (!this.disposed)
            {
                // If disposing equals true, dispose all managed and unmanaged resources.
                if (disposing)
                {
                    // Dispose managed resources.
                    if (usi != null)
                        usi.Close();
                }
                // Marked closed even when disposing is false, so later calls throw
                // ObjectDisposedException.
                isOpen = false;
                // Note disposing has been done.
                disposed = true;

                //prevent unmanaged resources from being released as we've explicitly released them
                GC.SuppressFinalize(this);
            }
        }
        #endregion

        #region private methods

        private String CheckIfValidFilePath(String filePath)
        {
            if (filePath == null)
            {
                // The message resource is passed as the parameter name here, and filePath as the
                // message.
                throw new ArgumentNullException(Properties.Resources.NullFilePath, filePath);
            }
            else if (filePath.Equals(String.Empty))
            {
                throw new ArgumentException(Properties.Resources.EmptyFilePath, filePath);
            }
            else if (System.IO.Path.GetExtension(filePath).Equals(String.Empty))
            {
                throw new ArgumentException(Properties.Resources.NoFileExtension, filePath);
            }

            return System.IO.Path.GetFullPath(filePath);
        }

        /// <summary>
        /// Returns seconds since the 1904 UTC epoch, or 0 when neither property exists.
        /// </summary>
        private double ReadFileTimestamp()
        {
            if (disposed)
            {
                throw new ObjectDisposedException(Properties.Resources.UsiFileClosed);
            }

            //The 'datetime' is getting replaced with 'hd_start_time'
            //if we are reading a file from before the date that this happened
            //then the property will be 'datetime' - if its a file created after that date
            //the property will be 'hd_start_time'

            //Therefore we need to read this file timestamp from the 'datetime' or 'hd_start_time' property
            string datetime;
            // "datetime" is tried first; "hd_start_time" is read only when "datetime" is missing
            // or unset.
            if (TryGetPropertyValue("datetime", out datetime) ||
                TryGetPropertyValue("hd_start_time", out datetime))
            {
                // Parses the invariant "MM/dd/yyyy HH:mm:ss.fff" text produced by
                // TryGetPropertyValue; a non-date value throws FormatException.
                DateTime dateTime = DateTime.Parse(datetime, CultureInfo.InvariantCulture);
                //NI USI epoch
                var epochDateTime = new DateTime(1904, 1, 1, 0, 0, 0, DateTimeKind.Utc);
           
                // The parsed value is Unspecified, so it is subtracted as written with no time
                // zone shift, unlike UsiChannel, which converts to UTC first.
                TimeSpan difference = dateTime - epochDateTime;

                return difference.TotalSeconds;
            }

            return 0;
        }
        #endregion private methods

        #region members

        /// <summary>
        /// Hold the client ID to be used for all NI USI components.
        /// </summary>
        private static uint clientId = 120;

        /// <summary>
        /// Holds the NI USI key to the root of the .usi file
        /// </summary>
        private int root;

        /// <summary>
        /// Holds the NI USI key to the store of the .usi file
        /// </summary>
        private int store;

        /// <summary>
        /// The wrapped NI USI Tdm object used for file access
        /// </summary>
        private Tdm usi;

        /// <summary>
        /// Number of channel groups in the .usi file.
        /// </summary>
        private int size;

        /// <summary>
        /// This is managed in the UsiFile class.
        /// This is an array of UsiChannelGroup keys.
        /// </summary>
        private int[] keyArray;

        /// <summary>
        /// True if the .usi file is still open.
        /// </summary>
        private bool isOpen;

        /// <summary>
        /// Name of the .usi file.
        /// </summary>
        private string name;

        /// <summary>
        /// True if the .usi file has been closed.
        /// </summary>
        private bool disposed;

        /// <summary>
        /// The NI USI access mode currently in use.
        /// </summary>
        private tUsiOpenMode usiOpenMode;

        /// <summary>
        /// The useful 'description' property - used by NI VeriStand for specifying Creation Method and Additional Comments
        /// </summary>
        public const string DescriptionProperty = "description";

        /// <summary>
        /// The useful 'si_tx_name' property - represents the File Information->Source File TDM Name field in NI-VeriStand
        /// </summary>
        public const string SourceNameProperty = "si_tx_name";

        /// <summary>
        /// The useful 'si_tx_path' property - represents the File Information->Source File Directory Path field in NI-VeriStand
        /// </summary>
        public const string SourcePathProperty = "si_tx_path";

        /// <summary>
        /// The header comment property - used by NI VeriStand to store user comments on opening/logging dialogs.
        /// </summary>
        public const string HeaderCommentProperty = "hd_md_comment";

        /// <summary>
        /// The USI store type to use, usually represents the USI plugin to use to open the file.
        /// </summary>
        private string storeType;

        /// <summary>
        /// This represents the timestamp of the USI file (seconds since the USI epoch time)
        /// </summary>
        private double fileTimestamp;
        #endregion
    }

}
