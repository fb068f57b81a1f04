/*
 * Uploads agent files through an IFenvoDex for one agent id and returns whether it succeeded.
 */
using System.Threading.Tasks;
using Telmevo.Agent.FenvoDex;

namespace TelmeVo.Agent.UploadFiles.Interfaces
{
    public interface IUploadFile
    {
        Task<bool> UploadFileAsync(IFenvoDex fenvoDex, string qpUniqueAgentId, string sourceFile = null);
    }
}
