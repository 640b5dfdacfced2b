/*
 * Holds a source path and recursion flag for photo transfer; the one-argument constructor leaves
 * recursion false.
 */
namespace MileLia
{
    /// <summary>
    /// 照片传输参数类
    /// </summary>
    public class PhotoParameter
    {
        public string Path { get; set; }
        public bool Recursion { get; set; }

        public PhotoParameter(string path)
            : this(path, false)
        { }

        public PhotoParameter(string path, bool recursion)
        {
            Path = path;
            Recursion = recursion;
        }
    }
}
