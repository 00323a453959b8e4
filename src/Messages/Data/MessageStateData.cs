/*
 * Holds one message's topic, sequence id, target sequence id and priority. The constructor sets
 * all four once, and afterwards they are only read back through getters, since no member changes
 * them.
 */
using System;

namespace LorraRex.Messages.Data
{
    internal class MessageStateData
    {
        private String topic = "";
        private long sequenceId = 0;
        private long targetSequenceId = 0;
        private int priority = 0;

        /// <summary>
        /// Stores the arguments exactly as given, so a null topic replaces the empty-string
        /// default.
        /// </summary>
        public MessageStateData(String topic, long sequenceId, long targetSequenceId, int priority) 
        {           
            this.topic = topic;
            this.sequenceId = sequenceId;
            this.targetSequenceId = targetSequenceId;
            this.priority = priority;
        }

        public String GetTopic() { return topic; }
        public long GetSequenceID() { return sequenceId; }
        public long GetTargetSequenceID() { return targetSequenceId; }
        public int GetPriority() { return priority; }
        public int GetPriority(int a) { return priority; }


    }
}
