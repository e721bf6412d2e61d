/*
 * Static byte and string helpers for the device protocol and for files. They split payloads into
 * 13-byte frames, pack big-endian integers, convert hex text, compute a CRC, read and set bits,
 * encode display digits, read files and streams, and build hash strings. No method keeps state
 * between calls. The device classes use UInt32ToBytes, BytesToInt32 and ByteArrayToHexStr to build
 * and read frames.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Cryptography;
using System.Text;

namespace NORROTIA.T38TagLibrary
{
    public class DataConvert
    {
        /// <summary>
        /// 上下层数据转换
        /// </summary>
        /// <param name="address"></param>
        /// <param name="bytes"></param>
        /// <returns></returns>
        public static List<byte[]> BytesToCanData(uint address, byte[] bytes)
        {
            List<byte[]> senddata = new List<byte[]>();
            int listcount = 0;
            byte[] bytes0 = null;
            // The payload is cut into 8-byte chunks, one frame each, with the last chunk zero
            // padded: 10 bytes give listcount 2 and 6 pad bytes, so 16 bytes make two frames. A
            // length that is a multiple of 8 gets 8 pad bytes that no frame uses, and an empty
            // array yields an empty list.
            if (bytes.Length % 8 > 0)
            {
                listcount = bytes.Length / 8 + 1; bytes0 = new byte[8 - bytes.Length % 8];
            }
            else if (bytes.Length % 8 == 0)
            { listcount = bytes.Length / 8; bytes0 = new byte[8]; }


            byte[] bytes1 = Copybyte(bytes, bytes0);


            for (int kk = 0; kk < listcount; kk++)
            {
                var tempdata = new byte[13];

                byte[] address1 = UInt32ToBytes(address);

                // Each frame is 0x88, the big-endian address, then the 8 chunk bytes: the same
                // 13-byte layout the device classes send.
                tempdata[0] = 0x88; tempdata[1] = address1[0]; tempdata[2] = address1[1]; tempdata[3] = address1[2]; tempdata[4] = address1[3];
                tempdata[5] = bytes1[kk * 8]; tempdata[6] = bytes1[kk * 8 + 1]; tempdata[7] = bytes1[kk * 8 + 2]; tempdata[8] = bytes1[kk * 8 + 3];
                tempdata[9] = bytes1[kk * 8 + 4]; tempdata[10] = bytes1[kk * 8 + 5]; tempdata[11] = bytes1[kk * 8 + 6]; tempdata[12] = bytes1[kk * 8 + 7];
                senddata.Add(tempdata);
            }
            return senddata;
        }
        /// <summary>
        /// 拼接数组
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <returns></returns>
        public static byte[] Copybyte(byte[] a, byte[] b)
        {
            byte[] c = new byte[a.Length + b.Length];//实例化对象
            a.CopyTo(c, 0);       //将数组a复制到c中
            b.CopyTo(c, a.Length);//将b复制到c中

            return c;
        }
        /// <summary>
        /// 计算CRC16
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static byte[] CRC16(byte[] data)
        {
            int Len = data.Length;
            if (Len > 0)
            {
                // Starts at 0xFFFF and shifts right eight times per byte, XORing with 0xA001
                // whenever the bit shifted out is 1; these are the Modbus CRC-16 parameters. Empty
                // input skips this and returns two zero bytes.
                ushort crc = 0xFFFF; byte CRC16Lo, CRC16Hi;
                for (int i = 0; i < Len; i++)
                {
                    crc = (ushort)(crc ^ (ushort)(data[i]));
                    for (int j = 0; j < 8; j++)
                    {
                        crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
                    }
                }
                // The high byte is returned first.
                CRC16Hi = (byte)((crc & 0xFF00) >> 8);
                CRC16Lo = (byte)(crc & 0xFF);
                return new byte[2] { CRC16Hi, CRC16Lo };
            }
            else
            {
                return new byte[2];
            }
        }
        /// <summary>
        /// 布尔转整形
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static int BoolenToInt(bool value)
        {
            if (value == true)
            { return 1; }
            return 0;
        }
        /// <summary>
        /// 整形转布尔
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static bool IntToBoolen(int value)
        {
            // Only 1 maps to true; 2, -1 and every other value give false.
            if (value == 1)
            { return true; }
            return false;
        }
        /// <summary>
        /// 整型转字节
        /// </summary>
        /// <param name="num"></param>
        /// <returns></returns>
        public static byte IntTobyte(int num)
        {
            // Keeps the low 8 bits, so 300 (0x12C) becomes 0x2C, which is 44.
            byte data = (byte)(num & 0xFF);
            return data;
        }
        /// <summary>
        /// 设置指定字节的指定位值
        /// </summary>
        /// <param name="data">要修改的字节</param>
        /// <param name="index">位的索引（1~8）</param>
        /// <param name="flag">位的数值（true为1，false为0）</param>
        /// <returns></returns>
        public static byte SetBitValue(byte data, int index, bool flag)
        {
            if (index > 8 || index < 1)
                throw new ArgumentOutOfRangeException();
            // The index is 1-based. Index 1 gives mask 1, and an index n from 2 to 8 gives 2
            // shifted left n-2 times, so index 3 gives 0x04 and index 8 gives 0x80.
            int k = index < 2 ? index : (2 << (index - 2));
            return flag ? (byte)(data | k) : (byte)(data & ~k);
        }
        /// <summary>
        /// 获取指定字节的指定位值
        /// </summary>
        /// <param name="value">指定的字节</param>
        /// <param name="bit">获取的位的索引</param>
        /// <returns></returns>
        public static bool GetBitValue(byte value, byte bit)
        {
            // Unlike SetBitValue, bit is 0-based here: bit 0 tests mask 1 and bit 7 tests 0x80.
            int n = value & (byte)Math.Pow(2, bit);
            return (n > 0 ? 1 : 0) == 1;
        }
        /// <summary> 
        /// 字节数组转16进制字符串 AA BB CC DD EE
        /// </summary> 
        /// <param name="bytes"></param> 
        /// <returns></returns> 
        public static string ByteArrayToHexStr(byte[] bytes)
        {
            // Null input gives an empty string. Otherwise the result is uppercase two-digit hex
            // separated by single spaces, so {0x0A, 0xFF} gives "0A FF".
            string returnStr = "";
            if (bytes != null)
            {
                for (int i = 0; i < bytes.Length; i++)
                {
                    returnStr += bytes[i].ToString("X2");
                    if (i != bytes.Length - 1)
                        returnStr += " ";
                }
            }
            return returnStr;
        }

        public static byte[] StrToHexByte(string hexString)
        {
            // Spaces are removed first, then each pair of characters is parsed as base 16, so "0A
            // FF" gives {0x0A, 0xFF}. A character outside 0-9, A-F and a-f throws FormatException.
            hexString = hexString.Replace(" ", "");
            if ((hexString.Length % 2) != 0)
                hexString += " ";
            byte[] returnBytes = new byte[hexString.Length / 2];
            for (int i = 0; i < returnBytes.Length; i++)
                returnBytes[i] = Convert.ToByte(hexString.Substring(i * 2, 2), 16);
            return returnBytes;
        }


        /// <summary>
        ///  将uint类型值转换为字节数组
        /// </summary>
        /// <param name="num"></param>
        /// <returns></returns>
        public static byte[] UInt32ToBytes(UInt32 num)
        {
            // Big-endian: 0x12345678 becomes {0x12, 0x34, 0x56, 0x78}, and BytesToInt32 reverses
            // it.
            byte[] byteArray = new byte[4];
            byteArray[0] = (byte)((num >> 24) & 0xFF);
            byteArray[1] = (byte)((num >> 16) & 0xFF);
            byteArray[2] = (byte)((num >> 8) & 0xFF);
            byteArray[3] = (byte)((num & 0xFF));
            return byteArray;
        }

        /// <summary>
        /// 字节数组转换为整形
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        public static int BytesToInt32(byte[] bytes)
        {
            // Reads the first four bytes as big-endian, so {0x00, 0x00, 0x01, 0x2C} gives 300. A
            // first byte of 0x80 or more gives a negative result. Fewer than four bytes throws
            // IndexOutOfRangeException.
            Int32 ret = bytes[3] & 0xFF;
            ret |= (bytes[2] << 8) & 0xFF00;
            ret |= (bytes[1] << 16) & 0xFF0000;
            ret |= (bytes[0] << 24) & unchecked((int)0xFF000000);
            return ret;
        }

        /// <summary>
        /// 显示号拆分(有小数点则下标向下延续一位)
        /// </summary>
        /// <param name="value">原始显示号</param>
        /// <returns>下发控制板的数组</returns>
        public static byte[] Intsplit(string value)
        {
            string temp;
            // Each position starts as 0x0D, the same code a space maps to, so unused positions
            // look like spaces.
            byte[] temp_byte = new byte[] { 0x0d, 0x0d, 0x0d, 0x0d, 0x0d };      //下发数据

            // At most five characters are used: longer text keeps its first five, and shorter text
            // is right-aligned, so "12" gives {0x0D, 0x0D, 0x0D, 0x01, 0x02}. A hex digit gives
            // its value and '-' gives 0x0B; any other character throws FormatException from
            // Convert.ToByte.
            if (value.Length > 5)
            {
                temp = value.Substring(0, 5);
                for (int i = 0; i < temp.Length; i++)
                {
                    if (temp[i].ToString() == "-") temp_byte[i] = Convert.ToByte("B", 16);
                    else if (temp[i].ToString() == " ") temp_byte[i] = Convert.ToByte("D", 16);
                    else temp_byte[i] = Convert.ToByte(temp[i].ToString(), 16);
                }
            }
            else
            {
                temp = value;
                for (int i = 0; i < temp.Length; i++)
                {
                    if (temp[i].ToString() == "-") temp_byte[i + (5 - temp.Length)] = Convert.ToByte("B", 16);
                    else if (temp[i].ToString() == " ") temp_byte[i + (5 - temp.Length)] = Convert.ToByte("D", 16);
                    else temp_byte[i + (5 - temp.Length)] = Convert.ToByte(temp[i].ToString(), 16);
                }
            }
            return temp_byte;
        }

        /// <summary>
        /// 获取图片的流返回
        /// </summary>
        /// <param name="imagePath"></param>
        /// <returns></returns>
        public static byte[] GetFileByte(string imagePath)
        {
            // Reads the whole file into one array. FileMode.Open makes a missing file throw
            // FileNotFoundException.
            FileStream files = new FileStream(imagePath, FileMode.Open);
            byte[] imgByte = new byte[files.Length];
            files.Read(imgByte, 0, imgByte.Length);
            files.Close();
            return imgByte;
        }
        /// <summary>
        /// 从byte[]中转换
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        public static string BytesToStringConverted(byte[] bytes)
        {
            using (MemoryStream memoryStream = new MemoryStream(bytes))
            {
                // StreamReader decodes as UTF-8 unless a byte-order mark names another encoding.
                using (StreamReader streamReader = new StreamReader(memoryStream))
                {
                    return streamReader.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// 转换为Byte[]
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static byte[] StringToByteConverted(string str)
        {
            // The result is the string encoded with Encoding.Default, copied out by ToArray.
            using (MemoryStream memoryStream = new MemoryStream(Encoding.Default.GetBytes(str)))
            {
                byte[] bytes = memoryStream.ToArray();
                memoryStream.Write(bytes, 0, str.Length);
                return bytes;
            }
        }
        /// <summary>
        /// 流转化为byte[]
        /// </summary>
        /// <param name="stream"></param>
        /// <returns></returns>
        public static byte[] StreamToBytes(Stream stream)
        {
            // Reads stream.Length bytes from the current position, then rewinds to the start so
            // the caller can read the stream again. The stream must support Length and Seek.
            byte[] bytes = new byte[stream.Length];
            stream.Read(bytes, 0, bytes.Length);

            // 设置当前流的位置为流的开始 
            stream.Seek(0, SeekOrigin.Begin);
            return bytes;
        }

        /// <summary>
        /// byte[]转流
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        public static Stream BytesToStream(byte[] bytes)
        {
            // The MemoryStream wraps the given array without copying it, so later changes to the
            // array show through the stream.
            Stream stream = new MemoryStream(bytes);
            return stream;
        }
        /// <summary>
        /// 获取所有文件夹名字
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static List<DirectoryInfo> GetAllFiles(string path)
        {
            // Returns only the immediate subdirectories of path, not files and not deeper levels.
            DirectoryInfo dir = new DirectoryInfo(path);
            List<DirectoryInfo> files = dir.GetDirectories().ToList();
            return files;
        }
        /// <summary>
        /// 根据文件路径 获取具体内容
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static string GetFile(string path)
        {
            string result = String.Empty;
            // FileShare.ReadWrite lets the read go ahead while another process has the file open
            // for writing. The text is decoded as GB2312.
            using (FileStream file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                using (StreamReader reader = new StreamReader(file, Encoding.GetEncoding("GB2312")))
                {
                    result = reader.ReadToEnd();
                }
            }
            return result;
        }
        /// <summary>
        /// 处理文件名中不能含有的特殊字符
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static string Escape(string str)
        {
            // For example, "a b.txt" becomes "a%20b.txt".
            StringBuilder sb = new StringBuilder();
            string str1 = str;
            for (int i = 0; i < str1.Length; i++)
            {
                char c = str1[i];
                // Letters, digits and - _ \ / . are kept, and every other character becomes %XX
                // through Uri.HexEscape, or its UTF-8 bytes as %XX above U+00FF.
                sb.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' || c == '\\' || c == '/' || c == '.' ? c.ToString() : c > 0xFF ? Uri.EscapeDataString(c.ToString()) : Uri.HexEscape(c));
            }
            return sb.ToString();
        }

        public static System.Drawing.Font GetFileFont(string path, int fontsize)
        {
            // Returns null when the file is missing. Otherwise it returns the first family in the
            // loaded file at fontsize points.
            if (!File.Exists(path)) return null;
            System.Drawing.Text.PrivateFontCollection pfc = new System.Drawing.Text.PrivateFontCollection();
            pfc.AddFontFile(path);
            var font = new System.Drawing.Font(pfc.Families[0], fontsize);
            return font;
        }

        /// <summary>
        /// 获取实体的属性名
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="expr"></param>
        /// <returns></returns>
        public string GetPropertyName<T>(Expression<Func<T, object>> expr)
        {
            // Handles a member access such as x => x.Name. It also handles the Convert wrapper
            // that a value-type property gets when boxed to object, so x => x.Address still gives
            // "Address". For x => x it returns the parameter's type name, and any other body gives
            // an empty string. Being an instance method, it needs a DataConvert object.
            string expName = "";
            if (expr.Body is UnaryExpression)
            {
                expName = ((MemberExpression)((UnaryExpression)expr.Body).Operand).Member.Name;
            }
            else if (expr.Body is MemberExpression)
            {
                expName = ((MemberExpression)expr.Body).Member.Name;
            }
            else if (expr.Body is ParameterExpression)
            {
                expName = ((ParameterExpression)expr.Body).Type.Name;
            }
            return expName;

        }
        /// <summary>
        /// 获取MD5
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static string GetMD5String(string str)
        {
            // Hashes the UTF-8 bytes of str and returns 32 lowercase hex characters.
            MD5 md5 = MD5.Create();//实例化一个md5对像
                                   // 加密后是一个字节类型的数组，这里要注意编码UTF8/Unicode等的选择　
            byte[] md5data = md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(str));
            return GetbyteToString(md5data);
        }
        /// <summary>
        /// Same output format for any supplied HashAlgorithm, so the text is twice as long as the
        /// hash in bytes. The caller keeps ownership of hash.
        /// </summary>
        public static string GetMD5String(string str, HashAlgorithm hash)
        {
            byte[] md5data = hash.ComputeHash(Encoding.UTF8.GetBytes(str));
            return GetbyteToString(md5data);
        }
        /// <summary>
        /// 获取文件MD5
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static string GetMD5FromFile(string path)
        {
            // A missing path returns an empty string rather than throwing.
            MD5 md5Hash = MD5.Create();
            if (!File.Exists(path))
            {
                return "";
            }
            using (FileStream Fileread = File.OpenRead(path))
            {
                byte[] md5data = md5Hash.ComputeHash(Fileread);
                return GetbyteToString(md5data);
            }
        }
        /// <summary>
        /// 转为string
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        private static string GetbyteToString(byte[] data)
        {
            // Lowercase hex with no separators, unlike the spaced uppercase form from
            // ByteArrayToHexStr.
            StringBuilder sBuilder = new StringBuilder();
            //因为加密后的数据是一个字节类型的数组，所以要遍历这个数组然后让其转换成字符串类型
            for (int i = 0; i < data.Length; i++)
            {
                sBuilder.Append(data[i].ToString("x2"));
            }
            return sBuilder.ToString();
        }
    }
}
