/*
 * Checks UsiFile, UsiChannelGroup and UsiChannel end to end. Each test writes through the library
 * into its own temporary folder, mostly via WriteSample, and reads back what was stored. The jobs
 * region covers normal use: commit, file properties and timestamp, group and channel contents,
 * value ranges and conversions, waveform properties and the plugin list. The checks region covers
 * the errors, matching the exception type and the message, parameter name or object name against
 * Resources. Because WriteSample always writes the same path, a later call replaces the file an
 * earlier call wrote.
 */
using System;
using System.IO;
using System.Linq;
using NationalInstruments.VeriStand.UsiApi.Properties;
using NI.USI;
using Xunit;

namespace NationalInstruments.VeriStand.UsiApi.Tests
{
    /// <summary>
    /// Writes files through the library into a temporary folder and reads them back, as the example
    /// does.
    /// </summary>
    public class UsiFileTests : IDisposable
    {
        private const tUsiOpenMode Read = tUsiOpenMode.eUSI_OPENMODE_READ;
        private const tUsiOpenMode Create = tUsiOpenMode.eUSI_OPENMODE_CREATE_OR_REPLACE;

        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets a fresh folder, and
        /// Dispose deletes it with everything inside.
        /// </summary>
        private readonly string folder = Directory.CreateTempSubdirectory("usi").FullName;

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        #region jobs

        [Fact]
        public void Create_ReachesTheDiskOnlyOnCommit()
        {
            // Without a commit the sample is only closed, so no file appears.
            string path = WriteSample(false);
            Assert.False(File.Exists(path));

            // Commits the sample so a file exists. Then a create-mode file is opened on the same
            // path and disposed without a commit, so the "Replacing" group never overwrites it.
            WriteSample(true);
            using (UsiFile file = new UsiFile(path, "TDM", Create))
            {
                file.SetChannelGroups(new[] { new UsiChannelGroup("Replacing") });
            }
            using (UsiFile file = new UsiFile(path, Read))
            {
                // The read still shows the two committed groups, in the order they were set, which
                // proves that replacing happens only on commit.
                Assert.Equal(new[] { "Measurements", "Events" }, file.GetChannelGroups().Select(group => group.Name));
            }
        }

        [Fact]
        public void Open_ReadsTheFileAndItsProperties()
        {
            string path = WriteSample(true);
            // The same file is opened two ways, once with the store type named and once with it
            // found from the .tdm extension. Both must report the same state.
            using (UsiFile named = new UsiFile(path, "TDM", Read))
            using (UsiFile detected = new UsiFile(path, Read))
            {
                Assert.Equal("TDM", detected.StoreType);
                foreach (UsiFile file in new[] { named, detected })
                {
                    // Name is the file name without its extension, and Size is the number of
                    // channel groups, two here.
                    Assert.Equal("sample", file.Name);
                    Assert.Equal(2, file.Size);
                    Assert.True(file.IsOpen);
                    // The 1000.5 seconds written by WriteSample come back unchanged.
                    Assert.Equal(1000.5, file.FileTimestamp);
                }

                // Names are listed in the order they were set. "name" comes from creation,
                // "description" from WriteSample, and "hd_start_time" from the FileTimestamp
                // assignment.
                Assert.Equal(new[] { "name", "description", "hd_start_time" }, named.GetPropertyNames());
                Assert.Equal("Sample data", named.GetPropertyValue("description"));
                string value;
                Assert.True(named.TryGetPropertyValue("hd_start_time", out value));
                // Read as text, 1000.5 seconds after the epoch is 16 minutes 40.5 seconds, shown
                // with three decimals of seconds.
                Assert.Equal("01/01/1904 00:16:40.500", value);
                Assert.False(named.TryGetPropertyValue("missing", out value));
                // A missing name makes TryGetPropertyValue return false, while GetPropertyValue
                // throws an ArgumentException whose message starts with the resource text.
                Assert.StartsWith(Resources.PropertyDoesNotExist, Assert.Throws<ArgumentException>(() => named.GetPropertyValue("missing")).Message);
            }
        }

        [Fact]
        public void FileTimestamp_ComesFromDatetimeElseHdStartTimeElseZero()
        {
            // This path is separate from sample.tdm, so WriteSample does not touch it.
            string path = Path.Combine(folder, "times.tdm");
            using (UsiFile file = new UsiFile(path, "TDM", Create))
            {
                file.FileTimestamp = 5;
                // "datetime" is one day after the epoch, 86400 seconds. Reading must prefer it
                // over the 5 seconds stored through FileTimestamp.
                file.SetStringProperty("datetime", "01/02/1904 00:00:00.000");
                file.CommitTransaction();
            }
            using (UsiFile file = new UsiFile(path, Read))
            {
                Assert.Equal(86400, file.FileTimestamp);
            }

            // Replacing the file with a commit that sets no time leaves neither property, so the
            // timestamp reads as 0.
            using (UsiFile file = new UsiFile(path, "TDM", Create))
            {
                file.CommitTransaction();
            }
            using (UsiFile file = new UsiFile(path, Read))
            {
                Assert.Equal(0, file.FileTimestamp);
            }
        }

        [Fact]
        public void GetChannelGroupsAndChannels_ShowWhatWasWritten()
        {
            using (UsiFile file = new UsiFile(WriteSample(true), Read))
            {
                UsiChannelGroup[] groups = file.GetChannelGroups();
                // A group's Size is its number of channels, three in Measurements.
                Assert.Equal(3, groups[0].Size);
                Assert.Equal(new[] { "name", "description" }, groups[0].GetPropertyNames());
                Assert.Equal("Sensor readings", groups[0].GetPropertyValue("description"));

                UsiChannel[] channels = groups[0].GetChannels().Concat(groups[1].GetChannels()).ToArray();
                // The backslash in "Inlet\Pressure" comes back as a forward slash. Channels of
                // both groups are joined in group order.
                Assert.Equal(new[] { "Inlet/Pressure", "Cycles", "Ticks", "Messages" }, channels.Select(channel => channel.Name));
                // A channel created with an empty unit reads back an empty string.
                Assert.Equal(new[] { "bar", "", "ns", "" }, channels.Select(channel => channel.UnitString));
                Assert.Equal(new[] { tUsiType.eUSI_DOUBLE, tUsiType.eUSI_INT32, tUsiType.eUSI_INT64, tUsiType.eUSI_STRING }, channels.Select(channel => channel.UsiDataType));
                // Each count adds the set and appended values: 2+1, 2+1, 1+1 and 1+1.
                Assert.Equal(new ulong[] { 3, 3, 2, 2 }, channels.Select(channel => channel.DataCount));
                // Waveform properties set as strings count as ordinary channel properties.
                Assert.Contains("wf_samples", channels[0].GetPropertyNames());
                Assert.Equal("Inlet pressure", channels[0].GetPropertyValue("description"));
            }
        }

        [Fact]
        public void GetData_ReadsRangesAndConverts()
        {
            using (UsiFile file = new UsiFile(WriteSample(true), Read))
            {
                UsiChannel[] channels = file.GetChannelGroups().SelectMany(group => group.GetChannels()).ToArray();
                // Arguments are a start index and a count. All three doubles come back in order.
                Assert.Equal(new[] { 1.5, 2.5, 3.5 }, channels[0].GetDataAsDouble(0, 3));
                // Int32 values widen to doubles. Starting at index 1 with count 2 gives the second
                // and third of 1, 2, 3.
                Assert.Equal(new[] { 2.0, 3.0 }, channels[1].GetDataAsDouble(1, 2));
                // Int64 values convert too: the second tick, 20000000000, becomes a double.
                Assert.Equal(new[] { 20000000000.0 }, channels[2].GetDataAsDouble(1, 1));
                Assert.Equal(new[] { 10000000000L, 20000000000L }, channels[2].GetData<long>(0, 2));
                // Asking for strings formats the doubles as "2.5" and "3.5".
                Assert.Equal(new[] { "2.5", "3.5" }, channels[0].GetData<string>(1, 2));
                // A count of 1 still gives a one-element array, not a single value.
                Assert.Equal(new[] { 3 }, channels[1].GetData<int>(2, 1));
                Assert.Equal(new[] { "stopped" }, channels[3].GetData<string>(1, 1));
                Assert.Empty(channels[0].GetDataAsDouble(0, 0));
                // A zero count yields an empty array even at start 9, past the two values Messages
                // holds, so the start index is not checked when nothing is read.
                Assert.Empty(channels[3].GetData<string>(9, 0));
            }
        }

        [Fact]
        public void GetWaveformProperties_ReadsTheWfProperties()
        {
            using (UsiFile file = new UsiFile(WriteSample(true), Read))
            {
                UsiChannel[] channels = file.GetChannelGroups()[0].GetChannels();
                int samples;
                double increment, startOffset;
                string xname, xunit, timePreference;
                object startTime;
                Assert.True(channels[0].GetWaveformProperties(out samples, out increment, out startOffset, out xname, out xunit, out timePreference, out startTime));
                // The seven outputs come from the wf_ properties set as text in WriteSample. The
                // numbers are parsed back to 3, 0.25 and -1.5, and the start time stays the string
                // "0".
                Assert.Equal((3, 0.25, -1.5, "Time", "s", "relative", "0"), (samples, increment, startOffset, xname, xunit, timePreference, (string)startTime));
                // Cycles has no wf_ properties, so the call returns false.
                Assert.False(channels[1].GetWaveformProperties(out samples, out increment, out startOffset, out xname, out xunit, out timePreference, out startTime));
            }
        }

        [Fact]
        public void GetDataPlugins_ListsTdm()
        {
            // Assert.Single fails unless exactly one plugin is listed, and it returns that plugin.
            UsiDataPlugin plugin = Assert.Single(UsiFile.GetDataPlugins());
            Assert.Equal("TDM", plugin.Name);
            Assert.NotEmpty(plugin.Description);
            Assert.Equal(new[] { "tdm" }, plugin.Extensions);
        }

        #endregion jobs

        #region checks

        [Fact]
        public void Open_RejectsBadPathsStoreTypesAndModes()
        {
            string path = WriteSample(true);
            // For null arguments the test compares ParamName, not Message, with the resource text.
            Assert.Equal(Resources.NullFilePath, Assert.Throws<ArgumentNullException>(() => new UsiFile(null, Read)).ParamName);
            Assert.StartsWith(Resources.EmptyFilePath, Assert.Throws<ArgumentException>(() => new UsiFile("", "TDM", Read)).Message);
            // Removing the extension leaves the detecting constructor nothing to pick a store type
            // from.
            Assert.StartsWith(Resources.NoFileExtension, Assert.Throws<ArgumentException>(() => new UsiFile(Path.ChangeExtension(path, null), Read)).Message);
            Assert.Equal(Resources.NullStoreType, Assert.Throws<ArgumentNullException>(() => new UsiFile(path, null, Read)).ParamName);
            Assert.StartsWith(Resources.EmptyStoreType, Assert.Throws<ArgumentException>(() => new UsiFile(path, "", Read)).Message);
            // 7 is not a member of tUsiOpenMode. That case throws an ApplicationException rather
            // than an ArgumentException.
            Assert.Equal(Resources.UnsupportedOpenMode, Assert.Throws<ApplicationException>(() => new UsiFile(path, (tUsiOpenMode)7)).Message);
        }

        [Fact]
        public void Open_FileThatCannotBeOpened_ThrowsInvalidUsiFile()
        {
            string notAStore = Path.Combine(folder, "notes.txt");
            File.WriteAllText(notAStore, "not a store");
            string corrupt = Path.Combine(folder, "corrupt.tdm");
            // An unclosed tag is not well-formed XML, so loading it fails.
            File.WriteAllText(corrupt, "<element>");
            // Four different failures must all surface as one ArgumentException kind: a file that
            // does not exist, unparseable content, an extension no plugin serves, and a store type
            // no plugin has.
            Action[] opens =
            {
                () => new UsiFile(Path.Combine(folder, "missing.tdm"), Read),
                () => new UsiFile(corrupt, "TDM", Read),
                () => new UsiFile(notAStore, Read),
                () => new UsiFile(WriteSample(true), "CSV", Read),
            };
            foreach (Action open in opens)
            {
                Assert.StartsWith(Resources.InvalidUsiFile, Assert.Throws<ArgumentException>(open).Message);
            }
        }

        [Fact]
        public void WrongOpenMode_ThrowsUnavailableMethod()
        {
            string path = WriteSample(true);
            using (UsiFile file = new UsiFile(path, Read))
            {
                // The group and channel come from a read-mode file, so the setters on them fall
                // under the same mode check as the file's own setters.
                UsiChannelGroup group = file.GetChannelGroups()[0];
                UsiChannel channel = group.GetChannels()[0];
                Action[] calls =
                {
                    () => file.SetStringProperty("description", "x"),
                    () => file.FileTimestamp = 1,
                    () => file.SetChannelGroups(new UsiChannelGroup[0]),
                    () => file.CommitTransaction(),
                    () => group.SetStringProperty("description", "x"),
                    () => group.SetChannels(new UsiChannel[0]),
                    () => channel.SetDoubleData(new[] { 1.0 }),
                    () => channel.AppendDoubleData(new[] { 1.0 }),
                };
                foreach (Action call in calls)
                {
                    Assert.Equal(Resources.UnavailableMethod, Assert.Throws<ApplicationException>(call).Message);
                }
            }
            // Create mode on the same path opens a new store without loading the old one. Getters
            // there throw the same UnavailableMethod message.
            using (UsiFile file = new UsiFile(path, "TDM", Create))
            {
                UsiChannelGroup group = new UsiChannelGroup("Group");
                file.SetChannelGroups(new[] { group });
                Assert.Equal(Resources.UnavailableMethod, Assert.Throws<ApplicationException>(() => file.GetChannelGroups()).Message);
                Assert.Equal(Resources.UnavailableMethod, Assert.Throws<ApplicationException>(() => group.GetChannels()).Message);
            }
        }

        [Fact]
        public void SecondSetChannelGroupsOrSetChannels_Throws()
        {
            using (UsiFile file = new UsiFile(Path.Combine(folder, "twice.tdm"), "TDM", Create))
            {
                UsiChannelGroup group = new UsiChannelGroup("Group");
                file.SetChannelGroups(new[] { group });
                // A second SetChannelGroups is refused even with different groups. The first set
                // stays.
                Assert.Equal(Resources.AlreadySetChannelGroups, Assert.Throws<ApplicationException>(() => file.SetChannelGroups(new[] { new UsiChannelGroup("Other") })).Message);

                group.SetChannels(new[] { new UsiChannel("A", tUsiType.eUSI_DOUBLE, "V"), new UsiChannel("B", tUsiType.eUSI_INT32, "") });
                // The first SetChannels took both channels, so Size is 2 before the refused second
                // call.
                Assert.Equal(2, group.Size);
                Assert.Equal(Resources.AlreadySetChannels, Assert.Throws<ApplicationException>(() => group.SetChannels(new[] { new UsiChannel("C", tUsiType.eUSI_DOUBLE, "V") })).Message);
            }
        }

        [Fact]
        public void OneShotSetters_RefuseASecondValueAndNeedTheParentFirst()
        {
            UsiChannelGroup orphanGroup = new UsiChannelGroup("Orphan");
            UsiChannel orphanChannel = new UsiChannel("Orphan", tUsiType.eUSI_DOUBLE, "");
            // A group not yet given to a file refuses SetChannels and SetStringProperty. A channel
            // without a group refuses data.
            Assert.Equal(Resources.CGParentMustBeSetFirst, Assert.Throws<ApplicationException>(() => orphanGroup.SetChannels(new UsiChannel[0])).Message);
            Assert.Equal(Resources.CGParentMustBeSetFirst, Assert.Throws<ApplicationException>(() => orphanGroup.SetStringProperty("description", "x")).Message);
            Assert.Equal(Resources.CNParentMustBeSetFirst, Assert.Throws<ApplicationException>(() => orphanChannel.SetDoubleData(new[] { 1.0 })).Message);

            // A second open file gives a different parent to try on the already attached group.
            using (UsiFile file = new UsiFile(Path.Combine(folder, "once.tdm"), "TDM", Create))
            using (UsiFile other = new UsiFile(Path.Combine(folder, "other.tdm"), "TDM", Create))
            {
                UsiChannelGroup group = new UsiChannelGroup("Group");
                UsiChannel channel = new UsiChannel("Channel", tUsiType.eUSI_DOUBLE, "");
                file.SetChannelGroups(new[] { group });
                group.SetChannels(new[] { channel });
                Action[] setters =
                {
                    () => group.Parent = other,
                    () => group.Key = 99,
                    () => group.Matrix = 99,
                    () => channel.Parent = group,
                    () => channel.Key = 99,
                    () => channel.Bulk = 99,
                };
                string[] messages =
                {
                    Resources.AlreadySetChannelGroupParent, Resources.AlreadySetChannelGroupKey, Resources.AlreadySetChannelGroupMatrixKey,
                    Resources.AlreadySetChannelParent, Resources.AlreadySetChannelKey, Resources.AlreadySetChannelBulkKey,
                };
                // The messages line up with the setters one to one and in order.
                Assert.Equal(messages, setters.Select(setter => Assert.Throws<ApplicationException>(setter).Message));
            }
        }

        [Fact]
        public void AfterCloseOrDispose_CallsThrowObjectDisposedException()
        {
            UsiFile read = new UsiFile(WriteSample(true), Read);
            // The group and channel are fetched before the close, so they show that objects taken
            // from a file also fail once it is closed.
            UsiChannelGroup group = read.GetChannelGroups()[0];
            UsiChannel channel = group.GetChannels()[0];
            read.Close();
            Assert.False(read.IsOpen);

            UsiFile written = new UsiFile(Path.Combine(folder, "closed.tdm"), "TDM", Create);
            UsiChannelGroup writtenGroup = new UsiChannelGroup("Group");
            UsiChannel writtenChannel = new UsiChannel("Channel", tUsiType.eUSI_DOUBLE, "");
            written.SetChannelGroups(new[] { writtenGroup });
            writtenGroup.SetChannels(new[] { writtenChannel });
            written.Dispose();

            Action[] calls =
            {
                () => read.GetChannelGroups(),
                () => read.GetPropertyNames(),
                () => read.GetPropertyValue("name"),
                () => group.GetChannels(),
                () => group.GetPropertyValue("name"),
                () => channel.GetDataAsDouble(0, 1),
                () => channel.GetPropertyNames(),
                () => written.CommitTransaction(),
                () => written.SetStringProperty("description", "x"),
                () => writtenGroup.SetStringProperty("description", "x"),
                () => writtenChannel.SetDoubleData(new[] { 1.0 }),
            };
            foreach (Action call in calls)
            {
                // Every call reports the same ObjectName, taken from Resources.
                Assert.Equal(Resources.UsiFileClosed, Assert.Throws<ObjectDisposedException>(call).ObjectName);
            }
        }

        [Fact]
        public void GetData_ChecksTheRangeAndTheCast()
        {
            using (UsiFile file = new UsiFile(WriteSample(true), Read))
            {
                UsiChannel channel = file.GetChannelGroups()[0].GetChannels()[0];
                // The pressure channel holds three values, so index 3 is one past the end and
                // fails on the start index alone.
                Assert.Equal(Resources.StartIndexOutOfRange, Assert.Throws<IndexOutOfRangeException>(() => channel.GetDataAsDouble(3, 1)).Message);
                // Start 1 plus count 3 reaches 4, past the 3 values, so the count is what is
                // reported.
                Assert.Equal(Resources.CountOutOfRange, Assert.Throws<ArgumentException>(() => channel.GetData<double>(1, 3)).Message);
                // DateTime is none of the channel value types, so the cast is refused even though
                // the range is valid.
                Assert.Equal(Resources.InvalidCast, Assert.Throws<InvalidCastException>(() => channel.GetData<DateTime>(0, 2)).Message);
            }
        }

        #endregion checks

        /// <summary>
        /// Writes sample.tdm with every kind of channel, each set and then appended to, and closes it.
        /// </summary>
        private string WriteSample(bool commit)
        {
            // The path is fixed, so each call overwrites the previous sample when it commits.
            // Callers get the path back whether or not anything was written.
            string path = Path.Combine(folder, "sample.tdm");
            using (UsiFile file = new UsiFile(path, "TDM", Create))
            {
                file.SetStringProperty("description", "Sample data");
                file.FileTimestamp = 1000.5;
                UsiChannelGroup measurements = new UsiChannelGroup("Measurements");
                UsiChannelGroup events = new UsiChannelGroup("Events");
                file.SetChannelGroups(new[] { measurements, events });
                measurements.SetStringProperty("description", "Sensor readings");

                UsiChannel pressure = new UsiChannel(@"Inlet\Pressure", tUsiType.eUSI_DOUBLE, "bar");
                UsiChannel cycles = new UsiChannel("Cycles", tUsiType.eUSI_INT32, "");
                UsiChannel ticks = new UsiChannel("Ticks", tUsiType.eUSI_INT64, "ns");
                UsiChannel messages = new UsiChannel("Messages", tUsiType.eUSI_STRING, "");
                // Groups are attached before their properties or channels are set, and channels
                // before their data, as the one-shot parent checks require.
                measurements.SetChannels(new[] { pressure, cycles, ticks });
                events.SetChannels(new[] { messages });
                // Each channel is set and then appended to, so both calls are exercised for every
                // value type.
                pressure.SetDoubleData(new[] { 1.5, 2.5 });
                pressure.AppendDoubleData(new[] { 3.5 });
                cycles.SetIntData(new[] { 1, 2 });
                cycles.AppendIntData(new[] { 3 });
                ticks.SetLongData(new[] { 10000000000L });
                ticks.AppendLongData(new[] { 20000000000L });
                messages.SetStringData(new[] { "started" });
                messages.AppendStringData(new[] { "stopped" });
                pressure.SetStringProperty("description", "Inlet pressure");
                // All seven wf_ properties are stored as text. GetWaveformProperties needs every
                // one of them and parses the numeric ones.
                string[][] waveform =
                {
                    new[] { "wf_samples", "3" }, new[] { "wf_increment", "0.25" }, new[] { "wf_start_offset", "-1.5" },
                    new[] { "wf_xname", "Time" }, new[] { "wf_xunit_string", "s" }, new[] { "wf_time_preference", "relative" },
                    new[] { "wf_start_time", "0" },
                };
                foreach (string[] property in waveform)
                {
                    pressure.SetStringProperty(property[0], property[1]);
                }

                // Without the commit, Close leaves nothing on disk, which
                // Create_ReachesTheDiskOnlyOnCommit relies on.
                if (commit)
                {
                    file.CommitTransaction();
                }
                file.Close();
            }
            return path;
        }
    }
}
