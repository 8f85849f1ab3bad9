/*
 * Declares helper contracts for reading embedded resources, downloading over HTTP with a timeout
 * in seconds, JSON work, observer notification and application paths.
 */
using System.IO;
using System.Threading.Tasks;

namespace Com.Lego.Flipper.Windows.Util
{
    public interface IEmbeddedResourceProvider
    {
        Stream Get(string path);
    }

    public interface IHttpHelper
    {
        Task<string> DownloadFile(string url, int timeoutSec);
    }

    public interface IJsonHelper
    {
        /// <summary>
        /// Camel casing and pretty printing are both on unless the caller turns them off.
        /// </summary>
        string Serialize(object obj, bool useCamelCase = true, bool prettyPrint = true);
        T Deserialize<T>(string json);
        string Merge(string json, object mergeIn);
    }

    internal interface IObserverableHelperFactory
    {
        /// <summary>
        /// Takes both an observable type and an observer type, but the returned helper is typed
        /// only by the observer.
        /// </summary>
        IObserverableHelper<Tobserver> Create<Tobservable, Tobserver>();
    }

    internal interface IObserverableHelper<Tobserver>
    {
        void Add(Tobserver observer);
        /// <summary>
        /// Notify takes an action over the observer type.
        /// </summary>
        void Notify(System.Action<Tobserver> func);
    }

    internal interface IPathHelper
    {
        string ContentPath { get; }
        string ProjectPath { get; }
        string UserDataPath { get; }
    }
}
