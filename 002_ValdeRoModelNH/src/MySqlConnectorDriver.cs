/*
 * Lets NHibernate use MySQL through the MySqlConnector library, whose connection and command types
 * the base class loads by name through reflection. The overrides set '?'-prefixed named
 * parameters, batching through the generic batcher factory, combined multi-query commands and
 * TimeSpan values for time columns.
 */
using System;
using NHibernate;
using NHibernate.AdoNet;
using NHibernate.Driver;
using NHibernate.SqlCommand;
using System.Data.Common;

namespace ValdeRo.Model.NH
{
    public class MySqlConnectorDriver : ReflectionBasedDriver, IEmbeddedBatcherFactoryProvider
    {
        public override bool UseNamedPrefixInSql => true;
        public override bool UseNamedPrefixInParameter => true;
        public override string NamedPrefix => "?";
        public Type BatcherFactoryClass => typeof(GenericBatchingBatcherFactory);
        /// <summary>
        /// A connection never has more than one open reader, and commands are not prepared.
        /// </summary>
        public override bool SupportsMultipleOpenReaders => false;
        protected override bool SupportsPreparingCommands => false;
        public override bool SupportsMultipleQueries => true;
        
        public override bool RequiresTimeSpanForTime => true;
        public override DateTime MinDate => new DateTime(1000, 1, 1);

        public MySqlConnectorDriver() : base("AxShare.Model.NH.MySqlConnectorDriver",
            "MySqlConnector",
            "MySqlConnector.MySqlConnection",
            "MySqlConnector.MySqlCommand")
        { }

        /// <summary>
        /// When several queries run together, NHibernate's basic result-sets command combines them
        /// for this session.
        /// </summary>
        public override IResultSetsCommand GetResultSetsCommand(NHibernate.Engine.ISessionImplementor session)
        {
            return new BasicResultSetsCommand(session);
        }
    }
}
