/*
 * Reads and writes typed record lists as CSV through CsvHelper, catching any exception, logging it
 * and sending a user-facing error message instead of letting it propagate.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CsvHelper;
using Evvofen.ObvoRa.Logging;

namespace PelneTor.Discover.Repositories
{
    public class CsvSerializer : ICsvSerializer
    {
        public IList<T> GetRecords<T>(StreamReader reader)
        {
            try
            {
                var csv = new CsvReader(reader);
                // Clearing these callbacks keeps CsvHelper from throwing on mismatched headers or
                // absent fields, so such records load with default member values.
                csv.Configuration.HeaderValidated = null;
                csv.Configuration.MissingFieldFound = null;
                return csv.GetRecords<T>().ToList();
            }
            catch (System.Exception exception)
            {
                Logger.Exception(exception);
                Messages.SendError("Error loading CSV records");
                // On any read failure callers get null, not an empty list.
                return null;
            }
        }

        public void WriteRecords<T>(StreamWriter writer, IEnumerable<T> records)
        {
            try
            {
                var csv = new CsvWriter(writer);
                csv.WriteRecords<T>(records);
            }
            catch (System.Exception exception)
            {
                Logger.Exception(exception);
                Messages.SendError("Error writing CSV records");
            }
        }
    }
}
