/*
 * Compares two objects by their own Equals and, when that fails, by their SOAP serializations byte
 * by byte. Dump writes the same SOAP form to a file so an object can be inspected.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Runtime.Serialization.Formatters.Soap;

namespace NUnit
{
    /// <summary>
    /// Class Comparer provides methods to compare two objctes
    /// serialized
    /// </summary>
    public class Comparer
    {
        /// <summary>
        /// Serializes an object
        /// </summary>
        static byte[] Serialize(object obj)
        {
            MemoryStream stream = new MemoryStream();
            SoapFormatter formatter = new SoapFormatter();
            formatter.Serialize(stream, obj);
            byte[] result = new byte[stream.Length];
            // Serialize leaves the stream positioned at its end, so it is rewound before Read
            // copies the whole buffer into an array sized to the stream length.
            stream.Position = 0;
            stream.Read(result, 0, result.Length);
            return result;
        }

        /// <summary>
        /// Serializes an object to a given file
        /// </summary>
        public static void Dump(object obj, string fileName)
        {
            // FileMode.Create overwrites an existing file, and the finally block closes it even
            // when serialization throws.
            Stream stream = new FileStream(fileName, FileMode.Create);
            try
            {
                SoapFormatter formatter = new SoapFormatter();
                formatter.Serialize(stream, obj);
            }
            finally
            {
                stream.Close();
            }
        }

        /// <summary>
        /// Compare two array of bytes
        /// </summary>
        public static bool Equals(byte[] a, byte[] b)
        {
            // Arrays of different lengths are unequal at once; otherwise bytes are compared in
            // order and the first mismatch returns false.
            if (a.Length != b.Length)
            {
                return false;
            }
            for (int i = 0; i < a.Length; i++)
            {
                if (a[i] != b[i])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Compare two objects
        /// </summary>
        public static bool Equals(object a, object b)
        {
            if (a == null)
            {
                return b == null;
            }
            if (b == null)
            {
                return a == null;
            }
            if (a.Equals(b))
            {
                return true;
            }
            // Distinct instances with identical serialized state count as equal, for example two
            // separately built objects with the same field values. Any serialization exception,
            // such as for a type not marked serializable, makes the result false.
            try
            {
                return Equals(Serialize(a), Serialize(b));
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
