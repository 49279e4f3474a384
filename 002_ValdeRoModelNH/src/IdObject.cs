/*
 * Base entity that gives each new instance a fresh Guid and UTC creation time.
 */
using System;

namespace ValdeRo.Model.NH
{
    public class IdObject
    {
        public IdObject()
        {
            Id = Guid.NewGuid();
            CreatedOn = DateTime.UtcNow;
        }

        public virtual Guid Id { get; set; }

        public virtual DateTime CreatedOn { get; set; }
    }
}
