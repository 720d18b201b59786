using System;
using System.IO;
using System.Reflection;

internal class ResourceTables
{
    public static int GetInt(int index)
    {
        return TableStore.Instance.Ints[index];
    }

    public static long GetLong(int index)
    {
        return TableStore.Instance.Longs[index];
    }

    public static float GetFloat(int index)
    {
        return TableStore.Instance.Floats[index];
    }

    public static double GetDouble(int index)
    {
        return TableStore.Instance.Doubles[index];
    }

    public static Array Deserialize(byte[] data)
    {
        using (Stream stream = v.eg(new MemoryStream(data)))
        {
            return TableStore.ReadArray(stream);
        }
    }

    public static string GetResourceName()
    {
        char[] chars = "òÞÊÍ".ToCharArray();
        int index = chars.Length;
        while (--index >= 0)
        {
            chars[index] = (char)(chars[index] ^ 135);
        }
        return new string(chars);
    }

    private sealed class TableStore
    {
        private static readonly ResourceNameFunc resourceName;
        public static readonly TableStore Instance;
        internal int[] Ints;
        internal long[] Longs;
        internal float[] Floats;
        internal double[] Doubles;

        static TableStore()
        {
            resourceName = new ResourceNameFunc(GetResourceName);
            Instance = new TableStore();
        }

        private TableStore()
        {
            Stream stream = v.eg(Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName.Invoke()));
            ReadTables(stream);
        }

        private void ReadTables(Stream stream)
        {
            BinaryReader reader = new BinaryReader(stream);

            int count = reader.ReadInt32() ^ 583599980;
            if (count > 0)
            {
                Ints = new int[count];
                while (--count >= 0)
                {
                    Ints[count] = reader.ReadInt32() ^ 55214927;
                }
            }

            count = reader.ReadInt32() ^ 71986588;
            if (count > 0)
            {
                Longs = new long[count];
                while (--count >= 0)
                {
                    Longs[count] = reader.ReadInt64() ^ 494315998;
                }
            }

            count = reader.ReadInt32() ^ 1302719152;
            if (count > 0)
            {
                Floats = new float[count];
                while (--count >= 0)
                {
                    Floats[count] = reader.ReadSingle();
                }
            }

            count = reader.ReadInt32() ^ 888298700;
            if (count > 0)
            {
                Doubles = new double[count];
                while (--count >= 0)
                {
                    Doubles[count] = reader.ReadDouble();
                }
            }
        }

        internal static Array ReadArray(Stream stream)
        {
            BinaryReader reader = new BinaryReader(stream);
            int count = reader.ReadInt32() ^ 674288460;
            string typeName = reader.ReadString();
            byte kind = reader.ReadByte();
            if (kind == 1)
            {
                byte[] bytes = new byte[count];
                reader.Read(bytes, 0, count);
                return bytes;
            }
            if (kind == 2)
            {
                return reader.ReadChars(count);
            }
            Array array = Array.CreateInstance(Type.GetType(typeName, true), count);
            FillArray(kind, array, count, reader);
            return array;
        }

        private static void FillArray(byte kind, Array array, int count, BinaryReader reader)
        {
            for (int index = 0; index < count; index++)
            {
                object value;
                switch (kind)
                {
                    case 3:
                        value = reader.ReadBoolean();
                        break;
                    case 4:
                        value = reader.ReadDouble();
                        break;
                    case 5:
                        value = reader.ReadInt16();
                        break;
                    case 6:
                        value = reader.ReadInt32();
                        break;
                    case 7:
                        value = reader.ReadInt64();
                        break;
                    case 8:
                        value = reader.ReadSByte();
                        break;
                    case 9:
                        value = reader.ReadSingle();
                        break;
                    case 10:
                        value = reader.ReadUInt16();
                        break;
                    case 11:
                        value = reader.ReadUInt32();
                        break;
                    case 12:
                        value = reader.ReadUInt64();
                        break;
                    case 13:
                        value = reader.ReadDecimal();
                        break;
                    default:
                        throw new InvalidOperationException();
                }
                array.SetValue(value, index);
            }
        }
    }

    private delegate string ResourceNameFunc();
}
