/*
 * Writes a store of two channel groups through UsiFile, commits it, reopens the same path for
 * reading and prints the file's properties, each group's description, and each channel's unit,
 * type, count and values, then lists the data plugins. Writing has an order: the file is created
 * first, groups are handed to it before their properties are set, and channels are handed to their
 * group before their data or properties are set. Nothing reaches the disk until CommitTransaction.
 * The timestamp is written and read back as seconds from the same epoch.
 */
using System;
using NI.USI;

namespace NationalInstruments.VeriStand.UsiApi.Example
{
    /// <summary>
    /// Writes a file of two channel groups through the library, then opens it again and prints it.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// FileTimestamp counts seconds from this instant. It turns a DateTime into seconds on
        /// write and, through AddSeconds, turns the seconds back into a DateTime on read.
        /// </summary>
        private static readonly DateTime epoch = new DateTime(1904, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <param name="args">The file to write: example.tdm in the current folder if none is given.</param>
        private static void Main(string[] args)
        {
            // Without an argument the file lands in the current working folder, and a later run
            // replaces it.
            string path = args.Length > 0 ? args[0] : "example.tdm";

            // Create-or-replace mode allows only writes, and the store type is named here. Reading
            // groups or channels from a file opened this way throws.
            using (UsiFile file = new UsiFile(path, "TDM", tUsiOpenMode.eUSI_OPENMODE_CREATE_OR_REPLACE))
            {
                file.SetStringProperty(UsiFile.DescriptionProperty, "Example log");
                file.FileTimestamp = (new DateTime(2026, 12, 14, 8, 30, 0, DateTimeKind.Utc) - epoch).TotalSeconds;
                UsiChannelGroup measurements = new UsiChannelGroup("Measurements");
                UsiChannelGroup events = new UsiChannelGroup("Events");
                // Groups must belong to the file before their SetStringProperty or SetChannels
                // calls are accepted, and SetChannelGroups may be called only once per file.
                file.SetChannelGroups(new[] { measurements, events });
                measurements.SetStringProperty("description", "Sensor readings");
                events.SetStringProperty("description", "Logged events");

                UsiChannel pressure = new UsiChannel("Pressure", tUsiType.eUSI_DOUBLE, "bar");
                UsiChannel cycles = new UsiChannel("Cycles", tUsiType.eUSI_INT32, "");
                UsiChannel ticks = new UsiChannel("Ticks", tUsiType.eUSI_INT64, "ns");
                UsiChannel messages = new UsiChannel("Messages", tUsiType.eUSI_STRING, "");
                // As with groups, each group takes its channels in one call, and a channel needs
                // its group before it accepts data.
                measurements.SetChannels(new[] { pressure, cycles, ticks });
                events.SetChannels(new[] { messages });
                pressure.SetDoubleData(new[] { 1.5, 1.75 });
                pressure.AppendDoubleData(new[] { 2.25 });
                pressure.SetStringProperty("description", "Inlet pressure");
                cycles.SetIntData(new[] { 1, 2, 3 });
                ticks.SetLongData(new[] { 10000000000L, 20000000000L });
                messages.SetStringData(new[] { "started" });
                messages.AppendStringData(new[] { "stopped" });
                // Only this call writes the store to the path. Closing without it would leave
                // nothing on disk for the read below.
                file.CommitTransaction();
                file.Close();
            }

            // No store type is given here, so it is found from the file extension. The file is
            // opened read-only, so only getters are allowed.
            using (UsiFile file = new UsiFile(path, tUsiOpenMode.eUSI_OPENMODE_READ))
            {
                Console.WriteLine("File {0} ({1}), time {2:u}", file.Name, file.StoreType, epoch.AddSeconds(file.FileTimestamp));
                foreach (string property in file.GetPropertyNames())
                {
                    Console.WriteLine("  {0} = {1}", property, file.GetPropertyValue(property));
                }
                foreach (UsiChannelGroup group in file.GetChannelGroups())
                {
                    Console.WriteLine("Group {0}: {1}", group.Name, group.GetPropertyValue("description"));
                    foreach (UsiChannel channel in group.GetChannels())
                    {
                        // GetData<string> turns every value into text, so double, int, long and
                        // string channels all print the same way. Reading from 0 with DataCount
                        // values covers the whole channel.
                        string[] values = channel.GetData<string>(0, channel.DataCount);
                        Console.WriteLine("  {0} [{1}] {2} x{3}: {4}", channel.Name, channel.UnitString, channel.UsiDataType, channel.DataCount, string.Join(", ", values));
                    }
                }
            }

            // GetDataPlugins is static and needs no open file.
            foreach (UsiDataPlugin plugin in UsiFile.GetDataPlugins())
            {
                Console.WriteLine("Data plugin {0}: {1} (.{2})", plugin.Name, plugin.Description, string.Join(", .", plugin.Extensions));
            }
        }
    }
}
