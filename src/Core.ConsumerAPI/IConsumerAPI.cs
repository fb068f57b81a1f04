/*
 * Declares an asynchronous client contract for posting data, objects or files to a named API
 * method, with every call yielding an APIResponse.
 */
using Core.ConsumerAPI.Models;
using System.Threading.Tasks;

namespace Core.ConsumerAPI
{
    public interface IConsumerAPI
    {
        bool SetApiUri(string apiUri);
        Task<APIResponse> PostDataAsync(string method, object data);
        Task<APIResponse> PostAsync(string method, object data);
        Task<APIResponse> PostFileAsync(string method, string file, string contentType, object data);
    }
}
