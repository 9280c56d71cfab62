/*
 * Per-run record of messages: each message is stamped with the current behaviour's full type name
 * and the pipeline Id, stored in Messages and logged at info level. AddError builds on AddMessage,
 * so errors are stored and logged the same way before being flagged.
 */
using System;
using System.Collections.Generic;

namespace quaritor.Neptune.Pipeline
{
    public class PipeContext
    {
        public Type CurrentBehaviourType { get; set; }
        public string PipelineId { get; set; } = String.Empty;
        public List<Message> Messages { get; set; } = new List<Message>(); 
        
        public Message AddMessage(string text, int code = 0)
        {
            var message = new Message
            {
                Description = text,
                Code = code,
                Type = this.CurrentBehaviourType?.FullName ?? String.Empty,
                PipelineId = this.PipelineId
            };
            
            Messages.Add(message);
            Logger.Info(message.ToReportString() ?? String.Empty);
            
            return message;
        }
        
        public Message AddError(int code, string description)
        {
            var errorMessage = AddMessage(description, code);
            // Error and StackTrace are set after AddMessage has already logged the line; the
            // captured trace starts inside this method.
            errorMessage.Error = true;
            errorMessage.StackTrace = Environment.StackTrace;
            return errorMessage;
        }
    }
}
