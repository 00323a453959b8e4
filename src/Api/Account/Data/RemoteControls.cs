/*
 * Holds a message, a status number, a last value and an array of remote controls, and renders them
 * as labeled text lines.
 */
namespace LorraRex.Api.Account.Data
{
    class RemoteControls
    {
        public string message { get; set; }
        public long last { get; set; }
        public int status { get; set; }
        public RemoteControl[] remote_controls { get; set; }

        public override string ToString()
        {
            // A null remote_controls adds nothing after its label, while a non-null array shows
            // its type name rather than its entries.
            return "message: " + message + "\n"
                    + "  last: " + last.ToString() + "\n"
                    + "status: " + status.ToString() + "\n"
                    + "remote_controls: " + remote_controls?.ToString() + "\n";
        }
    }
}
