/*
 * Holds a task's topic, start sequence id, current sequence id and priority. The constructor sets
 * all four once, and afterwards they are only read back through getters, since no member changes
 * them.
 */
using System;

namespace LorraRex.Messages.Data
{
    internal class TaskData
    {
        private String topic = "";
        private long start_sequence_id = 0;
        private long sequence_id = 0;
        private int priority = 0;

        /// <summary>
        /// Stores the arguments exactly as given, so a null topic replaces the empty-string
        /// default.
        /// </summary>
        public TaskData(String topic, long start_sequence_id, long sequence_id, int priority)
        {
            this.topic = topic;
            this.start_sequence_id = start_sequence_id;
            this.sequence_id = sequence_id;
            this.priority = priority;
        }

        public String GetTopic() { return this.topic; }
        public long GetStartSID() { return this.start_sequence_id; }
        public long GetSequenceID() { return this.sequence_id; }
        public int GetPriority() { return this.priority; }
        public long GetStartSID(int a) { return this.start_sequence_id; }

    }
}
