// Stand-in for the common part of the Telvovio.General library (exceptions, message resources, a
// thread-safe list, file lock lookup), which cannot be had here. No message texts ship: a resource
// text is its id with its arguments.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Telvovio.General
{
    public static class GResources
    {
        public static string GetResourceText(int id, params object[] args)
        {
            return args.Length == 0 ? $"[{id}]" : $"[{id}] {String.Join(", ", args)}";
        }
    }

    public class GException : Exception
    {
        public GException(int code, int messageId, Exception innerException = null, params object[] args)
            : base(GResources.GetResourceText(messageId, args), innerException)
        {
            Code = code;
        }

        public int Code { get; private set; }
    }

    public class GArgumentNullException : GException
    {
        public GArgumentNullException(int code, string paramName)
            : base(code, code, null, paramName)
        {
        }
    }

    public class GThreadSafeList<T> : IEnumerable<T>
    {
        private readonly List<T> m_Items = new List<T>();

        public void Add(T item)
        {
            lock (m_Items)
            {
                m_Items.Add(item);
            }
        }

        public void AddRange(IEnumerable<T> items)
        {
            List<T> copy = items.ToList();
            lock (m_Items)
            {
                m_Items.AddRange(copy);
            }
        }

        public IEnumerator<T> GetEnumerator()
        {
            lock (m_Items)
            {
                return m_Items.ToList().GetEnumerator();
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class GFileLockInfo
    {
        /// <summary>
        /// Names of the processes that hold the file open, read from /proc.
        /// </summary>
        public List<string> GetProcessesLockingFile(string filePath)
        {
            string fullPath = Path.GetFullPath(filePath);
            List<string> names = new List<string>();
            foreach (string processDir in Directory.GetDirectories("/proc"))
            {
                try
                {
                    if (Directory.GetFiles(Path.Combine(processDir, "fd")).Any(fd => new FileInfo(fd).LinkTarget == fullPath))
                    {
                        names.Add(File.ReadAllText(Path.Combine(processDir, "comm")).Trim());
                    }
                }
                catch (Exception)
                {
                    // A process that ended or is not readable holds nothing we can see.
                }
            }
            return names;
        }
    }
}
