using System.Collections.Generic;
using System.IO;
using System.Reflection;

internal sealed class StringResources
{
    public static string GetStringResource(int id)
    {
        return StringStore.Instance.Get(id);
    }

    public static string XorDecodeString(int key)
    {
        char[] chars = "%\u0012(;".ToCharArray();
        int index = chars.Length;
        while (--index >= 0)
        {
            chars[index] = (char)(chars[index] ^ 99 ^ key);
        }
        return new string(chars);
    }

    private sealed class StringStore
    {
        private static readonly StringDecoder decoder;
        public static readonly StringStore Instance;
        private Dictionary<int, string> strings;

        static StringStore()
        {
            decoder = new StringDecoder(XorDecodeString);
            Instance = new StringStore();
        }

        private StringStore()
        {
            Stream stream = v.eg(Assembly.GetExecutingAssembly().GetManifestResourceStream(decoder.Invoke(0)));
            long length = stream.Length;
            BinaryReader reader = new BinaryReader(stream);
            strings = new Dictionary<int, string>();
            while (stream.Position < length)
            {
                strings.Add(((int)stream.Position + 64) ^ 19237, reader.ReadString());
            }
        }

        public string Get(int id)
        {
            return strings[id];
        }
    }

    private delegate string StringDecoder(int key);
}
