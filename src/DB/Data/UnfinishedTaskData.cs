/*
 * Stores a pending task as an id, an integer control type and a string payload. All three are set
 * by the constructor and stay settable afterwards, and ToString renders them for logging.
 */
using LorraRex.DB.Data;
using System.Text.Json.Nodes;

namespace LorraRex.DB.Data
{
    class UnfinishedTaskData
    {
        public UnfinishedTaskData(long taskId, int controlType, string payload)
        {
            this.TaskId = taskId;
            this.ControlType = controlType;
            this.Payload = payload;
        }

        public long TaskId { get; set; }

        public int ControlType { get; set; }

        public string Payload { get; set; }

        public override string ToString()
        {
            return "[TaskId:" + TaskId.ToString() + ", ControlType:" + ControlType.ToString() + ", Payload:" + Payload + "]";
        }

    }
}
