/*
 * Base for read-model records: subclasses name their entity, and each instance carries an ID plus
 * a string-keyed value bag.
 */
using System;
using System.Collections.Generic;

namespace TELTATRO.CQRS.Core.Base
{
    public abstract class ReadModelEntity
    {
        public abstract string ? EntityName { get; }
        public Guid ID { get; set; }
        public IDictionary<string, object> Data { get; set; }

        protected ReadModelEntity()
        {
            // Data starts empty rather than null, though the public setter can still replace it.
            Data = new Dictionary<string, object>();
        }
    }
}
