/*
 * Describes one entry of EnterpriseList.enterprise_member. Here competence is a long, while
 * LoginData declares it as an int.
 */
using System.Runtime.InteropServices.JavaScript;

namespace LorraRex.Api.Account.Data
{
    class EnterpriseData
    {
        public string user_name { get; set; }
        public string nickname { get; set; }
        public long competence { get; set; }
        public string photo { get; set; }
        public string bio { get; set; }
        public bool defaultKey { get; set; }
    }
}
