/*
 * Tests ConfigManager and DataConvert with worked values. ConfigManager is checked for adding,
 * reading, updating and deleting appSettings in the running program's config file. DataConvert is
 * checked for integer, bit and boolean conversions, hex text, CRC16, and splitting a payload into
 * 13-byte frames. It is also checked for digit codes from display text, reading files and streams,
 * text encodings, escaping, MD5 and SHA-1 hashes, loading fonts, and member names from
 * expressions.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace NORROTIA.T38TagLibrary.Tests
{
    public class ConfigManagerTests
    {
        [Fact]
        public void AddsReadsUpdatesAndDeletesASettingOfTheRunningProgram()
        {
            // A fresh key for each run keeps this test clear of settings that earlier runs left in
            // the config file.
            var key = "T38Test" + Guid.NewGuid().ToString("N");
            // Mono saves no appSettings section left empty, so another setting stays beside the one
            // deleted.
            ConfigManager.AddSetting(key + "Beside", "0");
            Assert.True(ConfigManager.AddSetting(key, "1"));
            Assert.Equal("1", ConfigManager.GetSetting(key));
            // Reading the config file itself shows that AddSetting writes to disk and not only to
            // memory.
            Assert.Contains(key, File.ReadAllText(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile));
            Assert.True(ConfigManager.UpdateSetting(key, "2"));
            Assert.Equal("2", ConfigManager.GetSetting(key));
            Assert.True(ConfigManager.DeleteSeeting(key));
            // After DeleteSeeting, GetSetting returns null for the missing key instead of
            // throwing.
            Assert.Null(ConfigManager.GetSetting(key));
            Assert.Equal("0", ConfigManager.GetSetting(key + "Beside"));
            ConfigManager.DeleteSeeting(key + "Beside");
        }
    }

    public class DataConvertTests
    {
        [Fact]
        public void ConvertsIntegersBitsAndBooleans()
        {
            // UInt32ToBytes and BytesToInt32 use big-endian order, most significant byte first.
            Assert.Equal(new byte[] { 0x12, 0x34, 0x56, 0x78 }, DataConvert.UInt32ToBytes(0x12345678));
            Assert.Equal(0x12345678, DataConvert.BytesToInt32(new byte[] { 0x12, 0x34, 0x56, 0x78 }));
            // BytesToInt32 reads the value as signed, so a leading 0x80 gives int.MinValue.
            Assert.Equal(int.MinValue, DataConvert.BytesToInt32(new byte[] { 0x80, 0, 0, 0 }));
            // IntTobyte keeps only the low 8 bits, so 0x1FF becomes 0xFF.
            Assert.Equal(0xFF, DataConvert.IntTobyte(0x1FF));
            Assert.Equal(1, DataConvert.BoolenToInt(true));
            Assert.True(DataConvert.IntToBoolen(1));
            // IntToBoolen is true for 1 but false for 2.
            Assert.False(DataConvert.IntToBoolen(2));

            // SetBitValue counts positions from 1, the lowest bit, to 8, and position 0 throws.
            // Clearing position 3 of 0xFF gives 1111_1011, which is 0xFB.
            Assert.Equal(0x01, DataConvert.SetBitValue(0, 1, true));
            Assert.Equal(0x80, DataConvert.SetBitValue(0, 8, true));
            Assert.Equal(0xFB, DataConvert.SetBitValue(0xFF, 3, false));
            Assert.Throws<ArgumentOutOfRangeException>(() => DataConvert.SetBitValue(0, 0, true));
            // GetBitValue counts from 0, so 0x08 is position 3 there.
            Assert.True(DataConvert.GetBitValue(0x08, 3));
            Assert.False(DataConvert.GetBitValue(0x08, 2));
        }

        [Fact]
        public void ConvertsHexTextCrc16AndCanFrames()
        {
            // Hex text is written as uppercase pairs separated by single spaces, and parsing
            // throws FormatException on an odd digit count.
            Assert.Equal("0A FF", DataConvert.ByteArrayToHexStr(new byte[] { 0x0A, 0xFF }));
            Assert.Equal(new byte[] { 0x0A, 0xFF }, DataConvert.StrToHexByte("0A FF"));
            Assert.Throws<FormatException>(() => DataConvert.StrToHexByte("0AF"));
            // The check input "123456789" gives 0x4B37, returned high byte first; empty input
            // gives two zero bytes.
            Assert.Equal(new byte[] { 0x4B, 0x37 }, DataConvert.CRC16(Encoding.ASCII.GetBytes("123456789")));
            Assert.Equal(new byte[2], DataConvert.CRC16(new byte[0]));

            Assert.Equal(new byte[] { 1, 2, 3 }, DataConvert.Copybyte(new byte[] { 1 }, new byte[] { 2, 3 }));
            // Each frame starts with 0x88, then the big-endian address in bytes 1–4, then up to 8
            // data bytes. Ten bytes make two frames, the last padded with zeros, and exactly 8
            // bytes make one frame.
            var frames = DataConvert.BytesToCanData(5, Enumerable.Range(1, 10).Select(i => (byte)i).ToArray());
            Assert.Equal(new[] { new byte[] { 0x88, 0, 0, 0, 5, 1, 2, 3, 4, 5, 6, 7, 8 }, new byte[] { 0x88, 0, 0, 0, 5, 9, 10, 0, 0, 0, 0, 0, 0 } }, frames);
            Assert.Single(DataConvert.BytesToCanData(5, new byte[8]));
        }

        [Fact]
        public void SplitsDisplayTextIntoRightAlignedDigits()
        {
            // The result always has five codes, with 0x0D filling on the left, and '-' gives 0x0B.
            // With six characters, as in "1-2 A9", there are still only five codes and no 0x09
            // among them.
            Assert.Equal(new byte[] { 0x0D, 0x0D, 0x01, 0x0B, 0x02 }, DataConvert.Intsplit("1-2"));
            Assert.Equal(new byte[] { 0x0D, 0x0D, 0x0D, 0x0D, 0x0D }, DataConvert.Intsplit(""));
            Assert.Equal(new byte[] { 0x01, 0x0B, 0x02, 0x0D, 0x0A }, DataConvert.Intsplit("1-2 A9"));
        }

        [Fact]
        public void ReadsFilesAndConvertsStreamsAndText()
        {
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(folder, "a"));
            Directory.CreateDirectory(Path.Combine(folder, "b"));
            var file = Path.Combine(folder, "gb2312.txt");
            var bytes = new byte[] { 0xD6, 0xD0, 0xCE, 0xC4 };
            File.WriteAllBytes(file, bytes);
            try
            {
                Assert.Equal(bytes, DataConvert.GetFileByte(file));
                Assert.Equal("中文", DataConvert.GetFile(file));
                // GetAllFiles returns the subdirectories "a" and "b" and not the file. Their order
                // is not fixed, so the names are sorted before comparing.
                Assert.Equal(new[] { "a", "b" }, DataConvert.GetAllFiles(folder).Select(d => d.Name).OrderBy(n => n));
            }
            finally
            {
                Directory.Delete(folder, true);
            }

            var stream = DataConvert.BytesToStream(bytes);
            Assert.Equal(bytes, DataConvert.StreamToBytes(stream));
            // StreamToBytes leaves the stream at position 0.
            Assert.Equal(0, stream.Position);
            Assert.Equal("文本", DataConvert.BytesToStringConverted(Encoding.UTF8.GetBytes("文本")));
            Assert.Equal(new byte[] { 97, 98, 99 }, DataConvert.StringToByteConverted("abc"));
            // Escape keeps '/', '_' and '.' and writes a space as %20; the full-width comma
            // becomes its three UTF-8 bytes.
            Assert.Equal("a%20b/c_1.txt", DataConvert.Escape("a b/c_1.txt"));
            Assert.Equal("a%EF%BC%8Cb", DataConvert.Escape("a，b"));
        }

        [Fact]
        public void HashesTextAndFiles()
        {
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", DataConvert.GetMD5String("abc"));
            // Passing a hash algorithm replaces MD5; the result is lowercase hex in both cases.
            Assert.Equal("a9993e364706816aba3e25717850c26c9cd0d89d", DataConvert.GetMD5String("abc", SHA1.Create()));
            var file = Path.GetTempFileName();
            File.WriteAllText(file, "abc");
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", DataConvert.GetMD5FromFile(file));
            File.Delete(file);
            // A missing file gives an empty string instead of an exception.
            Assert.Equal("", DataConvert.GetMD5FromFile(file));
        }

        [Fact]
        public void LoadsAFontFile()
        {
            // The test depends on the DejaVu font at this path, and a missing font file gives
            // null.
            var font = DataConvert.GetFileFont("/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf", 12);
            Assert.Equal("DejaVu Sans", font.FontFamily.Name);
            Assert.Equal(12, font.Size);
            Assert.Null(DataConvert.GetFileFont("/no/such/font.ttf", 12));
        }

        [Fact]
        public void NamesAReferenceAValueTypeAndAParameter()
        {
            var convert = new DataConvert();
            Assert.Equal("ShelfName", convert.GetPropertyName<T38TagInfo>(t => t.ShelfName));
            Assert.Equal("Address", convert.GetPropertyName<T38TagInfo>(t => t.Address));
            // A lambda that returns the parameter itself yields the type name, not the parameter's
            // name.
            Assert.Equal("T38TagInfo", convert.GetPropertyName<T38TagInfo>(t => t));
        }
    }
}
