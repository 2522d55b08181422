/*
 * Encrypts a firmware image with a rolling add-then-XOR scheme keyed by a 20-byte table. Main
 * checks the arguments and sends files ending in .hex to the Intel HEX path and every other file
 * to the raw binary path. The binary path reads the whole file, encrypts it and writes the result.
 * The HEX path rewrites data records line by line and recomputes each record's checksum. Both
 * paths use the same key index, which counts from 0 to 19 and then wraps.
 */
using System;
using System.IO;

namespace Venus_Bin_Encryption
{
    class Program
    {
        static string readFileName = "Zeus.bin";
        static string writeFileName = "Zeus_enc.bin";

        private const string TOOL_VERSION = "V0.0.1";
        private const byte ENC_MAX_SIZE = 20;
        private static readonly byte[] encKey = new byte[]
        {
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
            0x00, 0x00
        };
        public static byte[] binaryData;
        public static byte[] encData;
        public static int fileLength;

        static void Main(string[] args)
        {
            if (args.Length == 1)
            {
                if ("version" == args[0])
                {
                    Console.WriteLine(TOOL_VERSION);
                    return;
                }
            }

            // The argument form must be exactly "input -o output"; with one argument, only
            // "version" is accepted, and anything else ends up here.
            if (args.Length != 3 || "-o" != args[1])
            {
                Console.WriteLine("Invalid parameters! ex. Zeus_Bin_Enc.exe input_file.bin -o output_file.bin");
                return;
            }

            if ("-o" == args[1])
            {
                readFileName = args[0];
                writeFileName = args[2];
                if (Path.GetExtension(readFileName).Equals(".hex", StringComparison.OrdinalIgnoreCase))
                {
                    EncryptHexFile(readFileName, writeFileName);
                }
                else
                {
                    EncryptBinFile(readFileName, writeFileName);
                }
            }
        }

        /// <summary>
        /// Each byte is first increased by its key index and then XORed with encKey at that index.
        /// The index is i mod 20, so byte 21 uses index 1: 0x10 becomes 0x11, which is then XORed
        /// with encKey[1]. encData must already hold at least length bytes.
        /// </summary>
        private static void BinFileEncrypt(byte[] _unEncData, ref byte[] encData, int length)
        {
            uint i = 0;
            byte key = 0;

            for (i = 0; i < length; i++)
            {

                byte temp = (byte)(_unEncData[i] + key);
                encData[i] = (byte)(temp ^ encKey[key]);
                key++;
                // Keeps the index within encKey's 20 entries.
                key %= ENC_MAX_SIZE;

            }
        }

        private static void BinFileRead(string _fileName, ref byte[] _readBytes, ref int _readLength)
        {
            if (File.Exists(_fileName))
            {
                using (BinaryReader b = new BinaryReader(File.Open(_fileName, FileMode.Open)))
                {

                    // Reads the whole stream in one call, and the length is cast to int.
                    _readLength = (int)b.BaseStream.Length;
                    _readBytes = b.ReadBytes(_readLength);
                }
            }
            else
            {
                throw new FileNotFoundException("Could not find file '" + _fileName + "'.", _fileName);
            }
        }


        private static void BinFileWrite(string _fileName, byte[] _writeBytes)
        {

            // FileMode.Create truncates or replaces an existing output file.
            using (BinaryWriter w = new BinaryWriter(File.Open(_fileName, FileMode.Create)))
            {

                w.Write(_writeBytes);
            }

        }


        /// <summary>
        /// Returns the two's complement of the byte sum, so that the summed bytes plus the checksum
        /// come to 0 mod 256. For example, bytes 0x10 and 0x20 give a sum of 0x30, ~0x30 is 0xCF,
        /// and adding 1 gives 0xD0; 0x30 + 0xD0 = 0x100, which wraps to 0.
        /// </summary>
        private static byte CalculateCheckSum(byte[] data, int length)
        {
            byte sum = 0;

            for (int i = 0; i < length; i++)
            {
                sum += data[i];
            }

            sum = (byte)~sum;
            sum++;

            return sum;
        }


        private static void EncryptBinFile(string _inFileName, string _outFileName)
        {
            byte[] unEncData = null;
            byte[] encData = null;
            int length = 0;

            // read bin file
            BinFileRead(_inFileName, ref unEncData, ref length);


            encData = new byte[length];

            // encrypt bin file
            BinFileEncrypt(unEncData, ref encData, length);

            // write enc bin file
            BinFileWrite(_outFileName, encData);

        }


        private static void EncryptHexFile(string _inFileName, string _outFileName)
        {


            // The output is written as text, one record per line. The first input line is copied
            // as it is without being parsed.
            using (StreamWriter sw = new StreamWriter(_outFileName))
            {
                using (StreamReader sr = new StreamReader(_inFileName))
                {
                    string readStr;
                    string temp = "";
                    byte length;
                    string rawData;
                    string addr;
                    string type;
                    // This key index is not reset for each record, so it runs across the data
                    // bytes of every data record in file order.
                    byte enc_key = 0;


                    readStr = sr.ReadLine();
                    sw.WriteLine(readStr);
                    while ((readStr = sr.ReadLine()) != null)
                    {
                        temp = "";
                        // Characters 1 to 9 are taken; only the first eight (count, two address
                        // bytes, type) are decoded below.
                        addr = readStr.Substring(1, 9);

                        type = readStr.Substring(7, 2);

                        length = Convert.ToByte(readStr.Substring(1, 2), 16);


                        // Every line, including non-data records, must have at least 9 + 2*length
                        // characters, or Substring throws before the type is checked.
                        rawData = readStr.Substring(9, length * 2);

                        // Four header bytes, the data bytes and one checksum byte.
                        byte[] data = new byte[length + 4 + 1];



                        // Once this exact line appears, it and all the lines after it are copied
                        // unchanged, and encryption stops.
                        if (":020000041000EA" == readStr)
                        {
                            sw.WriteLine(readStr);
                            while ((readStr = sr.ReadLine()) != null)
                            {
                                sw.WriteLine(readStr);
                            }

                            return;
                        }

                        // Only type "00" records are encrypted. Records of any other type pass
                        // through unchanged.
                        if ("00" == type)
                        {
                            // length, addr, type, data 
                            // 2byte, 4byte, 2byte, 2byte*length
                            for (byte i = 0; i < 4; i++)
                            {
                                data[i] = Convert.ToByte(addr.Substring(i * 2, 2), 16);
                            }

                            for (byte i = 0; i < length; i++)
                            {
                                //데이터 암호화 넣고
                                byte rdata = Convert.ToByte(rawData.Substring(i * 2, 2), 16);

                                rdata = (byte)(rdata + enc_key);

                                data[i + 4] = (byte)(rdata ^ encKey[enc_key]);

                                enc_key++;
                                enc_key %= ENC_MAX_SIZE;
                            }

                            // The checksum covers the header and the encrypted data, so the
                            // rewritten record stays valid.
                            byte checkSumdata = CalculateCheckSum(data, length + 4);

                            data[length + 4] = checkSumdata;

                            foreach (byte b in data)
                            {
                                // The bytes are written back as uppercase two-digit hex to match
                                // the record format.
                                temp += b.ToString("X2");
                            }


                            sw.WriteLine(':' + temp);

                        }
                        else
                        {
                            sw.WriteLine(readStr);
                        }
                    }
                }
            }
        }
    }
}
