/*
 * A mutable technician record that holds only an email string and implements ITechnicianInfo.
 */
namespace Telmevo.Agent.FenvoDex.Models
{
    public class TechnicianInfo : ITechnicianInfo
    {
        public string TechnicianEmail { get; set; }
    }
}
