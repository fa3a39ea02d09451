/*
 * A stored event record holding its own ID, the owning aggregate's ID, an event name, creation
 * time and author, an archive flag and a string-keyed payload.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace TELTATRO.CQRS.Core.EventStore
{
    public class RawEvent
    {
        public Guid ID { get; set; }
        public Guid AggregateID { get; set; }
        public string EventName { get; set; }
        public DateTime Created { get; set; }
        public string CreatedBy { get; set; }
        public bool IsArchived { get; set; }
       
        public IDictionary<string,object> Data { get; set; }
    }
}
