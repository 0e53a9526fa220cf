// Stand-in for the SDK's OpcLabs.BaseLib.IO.StreamLoader<T> (makes an object from the content of a stream or file).
namespace OpcLabs.BaseLib.IO
{
    /// <summary>Loads objects of type <typeparamref name="T"/> by reading them from a stream.</summary>
    public class StreamLoader<T>
    {
        private readonly Func<Stream, T> _load;

        public StreamLoader(Func<Stream, T> load) => _load = load ?? throw new ArgumentNullException(nameof(load));

        public T Load(Stream stream) => _load(stream ?? throw new ArgumentNullException(nameof(stream)));

        public T LoadFromFile(string path)
        {
            using var stream = File.OpenRead(path);
            return Load(stream);
        }
    }
}
