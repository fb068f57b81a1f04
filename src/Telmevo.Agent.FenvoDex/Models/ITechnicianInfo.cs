/*
 * The contract for a read-write technician email string, implemented by TechnicianInfo.
 */
namespace Telmevo.Agent.FenvoDex.Models
{
    public interface ITechnicianInfo
    {
        string TechnicianEmail { get; set; }
    }
}
