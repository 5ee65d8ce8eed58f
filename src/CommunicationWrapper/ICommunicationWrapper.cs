/*
 * Lists the synchronous and asynchronous JSON verb calls that CommunicationWrapper implements,
 * each returning the response body deserialized as T.
 */
using System.Threading.Tasks;

namespace Wrapper
{
    public interface ICommunicationWrapper
    {
        T Get<T>(string endpoint);
        T Post<T>(string pEndpoint, object pData, int? pTimeoutMs = default);
        T Put<T>(string pEndpoint, object pData);
        T Delete<T>(string pEndpoint);
        Task<T> GetAsync<T>(string endpoint);
        Task<T> PostAsync<T>(string pEndpoint, object pData);
        Task<T> PutAsync<T>(string pEndpoint, object pData);
        Task<T> DeleteAsync<T>(string pEndpoint);
    }
}
