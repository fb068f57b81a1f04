// Stand-in: the Windows host's state (domain, this machine), kept in the JSON file named by TELMEVO_HOST_MODEL.
namespace WindowsHost
{
    public partial class HostModel
    {
    }
}
