/*
 * Holds the outcome of one sync run for one type: the ids pushed, deleted and updated, every
 * pipeline message, and the Unix time in seconds at which the run started.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using quaritor.Neptune.Pipeline;

namespace quaritor.Neptune.Sync.Controller
{
    public class SyncResult
    {
        public Type ClassType;
        /// <summary>
        /// Rebuilt from PipelineMessages on each access, so it tracks messages added after the
        /// result was created.
        /// </summary>
        public List<Message> PipelineMessagesWithErrors => PipelineMessages.Where(message => message.Error).ToList();
        public List<string> PushedIds = new List<string>();
        public List<string> DeletedIds = new List<string>();
        public List<string> UpdatedIds = new List<string>();
        public List<Message> PipelineMessages = new List<Message>();
        public long SyncedAt;
        /// <summary>
        /// True when any collected message, from any of the four pipelines, is flagged as an error.
        /// </summary>
        public bool HasError => PipelineMessages.Any(message => message.Error);
    }
}
