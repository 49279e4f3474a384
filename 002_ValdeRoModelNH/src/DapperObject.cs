/*
 * Base Dapper.Contrib record whose Id and CreatedOn default to a new Guid and the current UTC
 * time.
 */
using System;
using Dapper.Contrib.Extensions;

namespace ValdeRo.Model.NH
{
    public class DapperObject
    {
        [Key]
        public int Identity { get; set; }

        [ExplicitKey]
        public Guid Id { get; set; } = Guid.NewGuid();

        public DateTime CreatedOn { get; set; } = DateTime.UtcNow;
    }
}
