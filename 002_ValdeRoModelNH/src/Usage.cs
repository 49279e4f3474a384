using System;
using ValdeRo.Model;
using NHibernate.Linq;
using NHibernate;

namespace ValdeRo.Model.NH
{
    /// <summary>
    /// Used to store the per-prototype, per-day, per-hour, data set for non-IIS services.
    /// This is a snapshot in the system in time of who asked for what and how many bytes.
    /// </summary>
    public class Usage : IdObject
    {
        public virtual int identity { get; set; }
        public virtual Guid PrototypeId { get; set; }
        public virtual string Source { get; set; }
        public virtual int Day { get; set; }
        public virtual short Hour { get; set; }
        public virtual long Bytes { get; set; }
        public virtual int Count { get; set; }
        public virtual int LogFileDay { get; set; }
        
        /// <summary>
        /// Concatenate a usage object's properties.
        /// </summary>
        /// <param name="delimiter">Delimiter to use, defaults to comma</param>
        /// <returns>Concatenated string</returns>
        public virtual string ToString(string delimiter = ",")
        {
            // Field order is the export column order: Id, PrototypeId, Source, Day, Hour, Bytes,
            // Count, LogFileDay. The "N" format writes Guids as 32 hex digits with no hyphens. A
            // null Source becomes an empty field, and delimiters inside Source are not escaped.
            var parameters = new string[] { this.Id.ToString("N") , this.PrototypeId.ToString("N"), this.Source, this.Day.ToString(), this.Hour.ToString(), this.Bytes.ToString(), this.Count.ToString(), this.LogFileDay.ToString() };
            return string.Join(delimiter, parameters);
        }
    }
}
