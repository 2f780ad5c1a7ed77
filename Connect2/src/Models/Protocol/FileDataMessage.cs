/*
 * Binary packet carrying one chunk of a file plus the identifiers needed to place it. ToBytes
 * writes, into a buffer of PacketBodyLength bytes, four length-prefixed UTF-16 strings (context
 * ID, file ID, relative path, file name), then offset, chunk length and total file length, then
 * the data. FromBytes reads the same layout back. DataLength tells a sender how many data bytes
 * fit after that header for the current strings.
 */
using System;
using System.Text;
using Connect2.Foundation.Util;
using Newtonsoft.Json;
using static Connect2.Models.Protocol.PacketBase;

namespace Connect2.Models.Protocol
{
    /// <summary>
    ///  消息体内容格式
    ///  消息体长度|UTF-16  ID|消息体长度|UTF-16 FILEID |消息体长度|UTF-16 RelativePath |消息体长度|UTF-16 FileName | 接收文件的偏移量 | 要接收数据的长度 | 文件长度 | 数据                         .
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class FileDataMessage : DataMessage
    {
        /// <summary>
        /// Context and file IDs go through Conditions.CheckNotNull; path and name are taken without
        /// a check.
        /// </summary>
        public FileDataMessage(string contextId, string fileId, string relativePath, string fileName)
            : base(MessageType.FileData)
        {
            ID = Conditions.CheckNotNull(contextId);
            FileID = Conditions.CheckNotNull(fileId);

            RelativePath = relativePath;
            FileName = fileName;

        }

        /// <summary>
        /// Header is 36 fixed bytes (four Int32 length prefixes, an Int64 offset, an Int32 length
        /// and an Int64 file length) plus two bytes per char of the four strings, as UTF-16 stores
        /// each char in two bytes. Example: strings of 10, 8, 0 and 7 chars give 36 + 50 = 86, so a
        /// 4096-byte body leaves 4010 data bytes.
        /// </summary>
        public int DataLength
        {
            //现在的头长度计算方式永远都是固定的
            get
            {
                //消息头（4）+  文件ID长度（4+FILEID）+ 相对路径长度（4+RelativePath）+头名称（4+FileName）+ 偏移量（8）+长度（4）+文件长度（8）
                return PacketBodyLength - (36 + (ID.Length + FileID.Length + RelativePath.Length + FileName.Length) * 2);
            }
        }

        public long Offset { get; set; }

        /// <summary>
        /// Chunk length written into the packet; FromBytes sets it to the length field it read.
        /// </summary>
        public int BuffLength { get; set; }

      
        public long FileLength { get; set; }

        public string FileID { get; set; }

        public string RelativePath { get; set; }

        public string FileName { get; set; }

        /// <summary>
        /// Must fit in the space DataLength reports, because the output buffer is exactly
        /// PacketBodyLength bytes.
        /// </summary>
        public byte[] Data { get; set; }

        public override byte [] ToBytes()
        {
            // Any space left after Data stays zero, since new arrays start zeroed.
            byte[] result = new byte[PacketBodyLength];
            int position = 0;
            var idbytes = Encoding.Unicode.GetBytes(ID);
            // Each string is prefixed by its byte count, not its char count, as an Int32 in
            // BitConverter's platform byte order.
            AppendBytes(BitConverter.GetBytes(idbytes.Length), result, ref position);
            AppendBytes(idbytes, result, ref position);

            var fileidbytes = Encoding.Unicode.GetBytes(FileID);
            AppendBytes(BitConverter.GetBytes(fileidbytes.Length), result, ref position);
            AppendBytes(fileidbytes, result, ref position);

            var relativePathBytes = Encoding.Unicode.GetBytes(RelativePath);
            AppendBytes(BitConverter.GetBytes(relativePathBytes.Length), result, ref position);
            // An empty path still gets its zero length prefix, which keeps the layout FromBytes
            // reads aligned.
            if (!string.IsNullOrEmpty(RelativePath))
            {
                AppendBytes(relativePathBytes, result, ref position);
            }

            var fileNameBytes = Encoding.Unicode.GetBytes(FileName);
            AppendBytes(BitConverter.GetBytes(fileNameBytes.Length), result, ref position);
            if (!string.IsNullOrEmpty(FileName))
            {
                AppendBytes(fileNameBytes, result, ref position);
            }
            AppendBytes(BitConverter.GetBytes(Offset), result, ref position);
            AppendBytes(BitConverter.GetBytes(BuffLength), result, ref position);
            AppendBytes(BitConverter.GetBytes(FileLength), result, ref position);
            AppendBytes(Data, result, ref position);
            
            return result;
        }

        public static FileDataMessage FromBytes(byte [] arrByte)
        {
            var position = 0;
            // Each prefix is a byte count decoded as UTF-16; for example a prefix of 6 followed by
            // six bytes yields a three-char string.
            var stringLength = BitConverter.ToInt32(arrByte, position);
            position += 4;
            var id = Encoding.Unicode.GetString(arrByte, position, stringLength);
            position += stringLength;
            
            stringLength = BitConverter.ToInt32(arrByte, position);
            position += 4;
            var fileid = Encoding.Unicode.GetString(arrByte, position, stringLength);
            position += stringLength;

            stringLength = BitConverter.ToInt32(arrByte, position);
            position += 4;
            var filepath = Encoding.Unicode.GetString(arrByte, position, stringLength);
            position += stringLength;
            
            stringLength = BitConverter.ToInt32(arrByte, position);
            position += 4;
            var filename = Encoding.Unicode.GetString(arrByte, position, stringLength);
            position += stringLength;

            Int64 offset = BitConverter.ToInt64(arrByte, position);
            position += 8;

            int datalength = BitConverter.ToInt32(arrByte, position);
            position += 4;

            var fileLength = BitConverter.ToInt64(arrByte, position);
            position += 8;

            // Only the data block is bounds-checked here; a bad string prefix makes BitConverter
            // or Encoding throw instead.
            CheckLength(arrByte, position, datalength);
            byte[] arrDataBuffer = new byte[datalength];
            Array.Copy(arrByte, position, arrDataBuffer, 0, datalength);
            
            // BuffLength is taken from the packet's length field, so it equals Data.Length.
            return
                new FileDataMessage(id, fileid, filepath, filename)
                {
                    Data = arrDataBuffer,
                    BuffLength = datalength,
                    Offset = offset,
                    FileLength = fileLength,
                    
                };
        }

        /// <summary>
        /// Rejects a negative length, a start past the end, or a length longer than what remains.
        /// Comparing against arrByte.Length - position avoids the int overflow that position +
        /// length could hit. Example: 100 bytes, position 90 and length 20 fail because only 10
        /// remain.
        /// </summary>
        private static void CheckLength(byte[] arrByte, int position, int length)
        {
            if (length < 0 || position > arrByte.Length || length > arrByte.Length - position)
            {
                throw new ArgumentOutOfRangeException(nameof(arrByte));
            }
        }
    }

}
