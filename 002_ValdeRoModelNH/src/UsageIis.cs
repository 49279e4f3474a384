using ValdeRo.Model;
using NHibernate.Linq;
using NHibernate;

namespace ValdeRo.Model.NH
{
    /// <summary>
    /// Used to store the per-shortcut, per-day, per-hour, data set for IIS driven services.
    /// This is a snapshot in the system in time of who asked for what and how many bytes.
    /// </summary>
    public class UsageIis : IdObject
    {
        public virtual int identity { get; set; }
        public virtual string ShortCut { get; set; }
        public virtual string Source { get; set; }
        public virtual int Day { get; set; }
        public virtual short Hour { get; set; }
        public virtual long ScBytes { get; set; }
        public virtual long CsBytes { get; set; }
        public virtual int Count { get; set; }
        public virtual int LogFileDay { get; set; }
        public virtual string CustomDomain { get; set; }

        /// <summary>
        /// Concatenate a usage object's properties.
        /// </summary>
        /// <param name="delimiter">Delimiter to use, defaults to comma</param>
        /// <returns>Concatenated string</returns>
        public virtual string ToString(string delimiter = ",")
        {
            // Column order puts CsBytes before ScBytes, the reverse of the property order. A null
            // CustomDomain becomes an empty last field, so every row has ten fields.
            var parameters = new string[] { this.Id.ToString("N"), this.ShortCut, this.Source, this.Day.ToString(),
                this.Hour.ToString(), this.CsBytes.ToString(), this.ScBytes.ToString(), this.Count.ToString(), this.LogFileDay.ToString(), this.CustomDomain ?? "" };
            return string.Join(delimiter, parameters);
        }

    }
}
