/*
 * Converts a binary container file into an Intel-Hex text file and a matching binary Intel-Hex
 * file, placed at a fixed 32-bit target address. Main checks the single argument, derives the .hex
 * and .bHex output paths from the input path, and deletes any earlier outputs. It streams the
 * input into 16-byte data records, framed by an Extended Linear Address record and an End Of File
 * record; helpers build each record and append its two's-complement checksum. It then reads the
 * text file back and writes each record's bytes, without the leading colon, to the .bHex file; if
 * that work throws, both outputs are deleted.
 */
using System;
using System.IO;
using System.Globalization;

namespace Bin2IntelHex_Converter_Console
{
    class Program
    {
        /// <summary>
        /// With the help switch it only prints usage. Otherwise it needs exactly one argument,
        /// unless the debug flag is set, in which case the default path field is used.
        /// </summary>
        private static void Main(string[] args)
        {
            if (args.Length == 1 && (args[0] == "/?" || args[0] == "--help"))
            {
                Console.WriteLine("");
                Console.WriteLine("Bin2IntelHex_Converter_Console tool revision 0.02");
                Console.WriteLine("");
                Console.WriteLine("Call the tool e.g. in the following way:");
                Console.WriteLine("");
                Console.WriteLine("Bin2IntelHex_Converter_Console.exe \"C:\\temp\\ParameterDemo\\parameters\\topology\\container.bin\"");
                Console.WriteLine("");
            }
            else
            {
                // Zero or several arguments print an error and return, unless the debug flag is
                // on. With the flag on, the preset value of path_of_binary_container is kept as
                // the input.
                if ((args.Length == 1) == false)
                {
                    if (b_debug_the_tool == false)
                    {
                        Console.WriteLine("Error, the tool \"Bin2IntelHex_Converter_Console.exe\" must be called with 1 argument,\r\nwhich is the path to the safety binary container file!!!");
                        return;
                    }
                }
                else
                {
                    path_of_binary_container = args[0];
                }

                if (File.Exists(path_of_binary_container) == false)
                {
                    Console.WriteLine("Error, the file \"" + path_of_binary_container + "\" does not exist!!!");
                }
                else
                {
                    // Tested anywhere in the full path, not only the extension, so a folder name
                    // containing ".hex" is also rejected; both tests ignore case, so an input such
                    // as container.HEX cannot be the output file on a case-insensitive file system.
                    if ((path_of_binary_container.Contains(".hex", StringComparison.OrdinalIgnoreCase) == false) && (path_of_binary_container.Contains(".bHex", StringComparison.OrdinalIgnoreCase) == false))
                    {
                        // The outputs share the input's path and base name. For example,
                        // "C:\a\b.bin" becomes "C:\a\b.hex" and "C:\a\b.bHex", and a name without
                        // a dot just gets the extensions appended.
                        path_of_binary_container_iHex = path_of_binary_container;
                        // Only a dot in the file name counts, not one in a folder name.
                        if (path_of_binary_container.LastIndexOf('.') > path_of_binary_container.LastIndexOfAny(new char[] { '\\', '/' }))
                        {
                            path_of_binary_container_iHex = path_of_binary_container.Remove(path_of_binary_container.LastIndexOf('.'));
                        }
                        path_of_binary_container_binaryIHex = path_of_binary_container_iHex + ".bHex";
                        path_of_binary_container_iHex += ".hex";
                    }
                    else
                    {
                        // This throw is outside the try block below, so it is not caught by that
                        // handler, and no output files have been created at this point.
                        throw new Exception("The binary container file must NOT have the file extension .hex or .bHex!");
                    }

                    try
                    {
                        // Earlier outputs are removed first because File.OpenWrite on the .bHex
                        // path does not truncate an existing file. Without this, a longer old file
                        // would leave stale trailing bytes.
                        if (File.Exists(path_of_binary_container_iHex))
                        {
                            File.Delete(path_of_binary_container_iHex);
                        }

                        if (File.Exists(path_of_binary_container_binaryIHex))
                        {
                            File.Delete(path_of_binary_container_binaryIHex);
                        }

                        using (FileStream fileStream = File.OpenRead(path_of_binary_container))
                        {
                            using (StreamWriter streamWriter = new StreamWriter(path_of_binary_container_iHex))
                            {
                                // fixed target address of the binary container:
                                uint offset = 0x60012000u;
                                ushort addressHighByte;
                                // For 0x60012000 the upper 16 bits, 0x6001, go into the Extended
                                // Linear Address record, and the lower 16 bits, 0x2000, are the
                                // running address used in the data records.
                                addressHighByte = (ushort)(offset >> 16);
                                ushort address = (ushort)(offset & 0xFFFF);
                                ushort addressBegin = address;
                                // The sum is computed as long, because Length is long, so it
                                // cannot wrap. The largest address written, offset + Length - 1,
                                // must still fit in 32 bits.
                                if ((fileStream.Length + offset - 1) > 0xFFFFFFFFu)
                                {
                                    throw new Exception("Intel-Hex file would exceed the 32[bit] address range!");
                                }
                                // At 4096 bytes or fewer, the running address stays between 0x2000
                                // and 0x3000.
                                if (fileStream.Length > 4096)
                                {
                                    throw new Exception("Binary container is bigger than 4096 bytes and does not fit inside the 4kB sector");
                                }
                                string intelHexLine;
                                // generate ExtendedLinearAddressRecordLine
                                intelHexLine = GenerateExtendedLinearAddressRecordLine(addressHighByte);
                                // write ExtendedLinearAddressRecordLine to file
                                streamWriter.WriteLine(intelHexLine);
                                int nextByte;
                                bool b_breakWhileLoop = false;
                                // Each pass collects at most one record's worth of bytes. The loop
                                // ends once ReadByte reports end of stream. An empty input
                                // therefore produces only the address record and the End Of File
                                // record.
                                while (b_breakWhileLoop == false)
                                {
                                    // generate dataRecordLine with 16 bytes / line:
                                    byte[] dataBytes = new byte[0];
                                    for (int i = 0; i < 16; i++)
                                    {
                                        // read next byte from binary file:
                                        nextByte = fileStream.ReadByte();
                                        // End of stream stops both the inner and the outer loop,
                                        // and any bytes collected so far are still written as a
                                        // final, shorter record.
                                        if (nextByte == -1)
                                        {
                                            b_breakWhileLoop = true;
                                            break;
                                        }
                                        dataBytes = AddByteToArray(dataBytes, (byte)nextByte);
                                        address++;
                                        // A record is closed when the next byte would start a new
                                        // 16-byte aligned block. Since 0x2000 is aligned, a
                                        // 20-byte file gives one 16-byte record at 0x2000 and one
                                        // 4-byte record at 0x2010.
                                        if ((address & 15) == 0)
                                        {
                                            break;
                                        }
                                    }
                                    // if a new DataRecordLine is needed
                                    if (addressBegin != address)
                                    {
                                        // generate DataRecordLine:
                                        intelHexLine = GenerateDataRecordLine(dataBytes, addressBegin);
                                        // write dataRecordLine to file
                                        streamWriter.WriteLine(intelHexLine);
                                        // A pass that read no bytes leaves address equal to
                                        // addressBegin, so no empty data record is written. This
                                        // happens when the length is an exact multiple of 16.
                                        addressBegin = address;
                                    }
                                    // if entering a new 64k address space:
                                    if (addressBegin == 0x0000)
                                    {
                                        // if last dataRecordLine is not the end of the file, generate another ExtendedLinearAddressRecordLine
                                        if (b_breakWhileLoop == false)
                                        {
                                            // preserve last address high byte:
                                            ushort lastAddressHighByte = addressHighByte;

                                            // increase addressHighByte:
                                            addressHighByte++;
                                            // if (addressHighByte > lastAddressHighByte), there was NO overflow:
                                            if (addressHighByte > lastAddressHighByte)
                                            {
                                                // generate ExtendedLinearAddressRecordLine
                                                intelHexLine = GenerateExtendedLinearAddressRecordLine(addressHighByte);
                                                // write ExtendedLinearAddressRecordLine to file
                                                streamWriter.WriteLine(intelHexLine);
                                            }
                                        }
                                    }
                                }
                                // write end of file to IntelHex
                                intelHexLine = GenerateEndOfFileRecordLine();
                                // Write is used instead of WriteLine, so the file ends without a
                                // newline after the End Of File record. ReadLine below still
                                // returns that last line.
                                streamWriter.Write(intelHexLine);
                                streamWriter.Close();
                            }
                        }

                        // convert Intel-Hex to binary Intel-Hex
                        using (StreamReader streamReader = new StreamReader(path_of_binary_container_iHex))
                        {
                            using (FileStream fileStream = File.OpenWrite(path_of_binary_container_binaryIHex))
                            {
                                string lineFromTextIHex;
                                byte ihByte;
                                do
                                {
                                    lineFromTextIHex = streamReader.ReadLine();
                                    if ((lineFromTextIHex != null) && (lineFromTextIHex.Contains(':')))
                                    {
                                        string messagePart = lineFromTextIHex.Substring(1, 2);
                                        ihByte = byte.Parse(messagePart, System.Globalization.NumberStyles.HexNumber);
                                        fileStream.WriteByte(ihByte);
                                        // The loop covers the bytes after the count: two address
                                        // bytes, one type byte, the count of data bytes, and one
                                        // checksum byte. For ":00000001FF" the count is 0, so four
                                        // more bytes are written: 00, 00, 01 and FF.
                                        for (int i = 0; i < (ihByte + 2 + 1 + 1); i++)
                                        {
                                            // Hex pairs start at character 3, after the colon and
                                            // the two count characters.
                                            messagePart = lineFromTextIHex.Substring(3 + (2 * i), 2);
                                            byte ihNextByte = byte.Parse(messagePart, System.Globalization.NumberStyles.HexNumber);
                                            fileStream.WriteByte(ihNextByte);
                                        }
                                    }
                                }
                                while (lineFromTextIHex != null);
                                fileStream.Close();
                            }
                            streamReader.Close();
                        }

                        // remove path from full file name with path:
                        string path_of_binary_container_iHex_purified = path_of_binary_container_iHex.Remove(0, path_of_binary_container_iHex.LastIndexOf('\\') + 1);
                        // The folder part is removed by cutting everything up to the last
                        // backslash, so only the file names are printed.
                        string path_of_binary_container_binaryIHex_purified = path_of_binary_container_binaryIHex.Remove(0, path_of_binary_container_binaryIHex.LastIndexOf('\\') + 1);
                        Console.WriteLine("Intel-Hex files generated, please check files \"" + path_of_binary_container_iHex_purified + "\" and \"" + path_of_binary_container_binaryIHex_purified + "\"");
                    }
                    catch (Exception exception)
                    {
                        // Exceptions thrown inside the try block, such as the size checks or a
                        // parse error, end up here. Partly written output files are then deleted,
                        // so no half-finished result remains.
                        Console.WriteLine("Generating Intel-Hex files failed: " + exception.Message);
                        if (streamReader != null)
                        { 
                            streamReader.Close(); 
                        }
                        if (streamWriter != null) 
                        { 
                            streamWriter.Close(); 
                        }
                        if (File.Exists(path_of_binary_container_iHex)) 
                        { 
                            File.Delete(path_of_binary_container_iHex); 
                        }
                        if (File.Exists(path_of_binary_container_binaryIHex))
                        {
                            File.Delete(path_of_binary_container_binaryIHex);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns a new array one longer than bArray, holding a copy of bArray followed by
        /// newByte. The input array is left unchanged, and each call copies every existing element.
        /// </summary>
        static private byte[] AddByteToArray(byte[] bArray, byte newByte)
        {
            byte[] newArray = new byte[bArray.Length + 1];
            bArray.CopyTo(newArray, 0);
            newArray[bArray.Length] = newByte;
            return newArray;
        }

        /// <summary>
        /// Returns ':' followed by two uppercase hex characters for each byte of array, then the
        /// checksum. The checksum is the negated 8-bit sum of all bytes. For the record bytes 02 00
        /// 00 04 60 01 the sum is 0x67 and the checksum is 0x99, giving ":02000004600199".
        /// </summary>
        static private string GenerateIntelHexLinePlusAddChecksum(byte[] array)
        {
            // ':' wurde beim arrayToString weggelassen, jetzt an den Anfang hängen:
            string message = ":";

            // checksum muss mit Zweierkomplement über alle vorhandenen Bytes gebildet werden,
            // im IntelHex-String stehen immer 2 Zeichen pro Byte

            byte[] byteArray_Uebertragung = new byte[1];
            // BitConverter.ToString gives pairs separated by dashes, such as "02-00-04"; removing
            // the dashes leaves the plain record text.
            message += BitConverter.ToString(array).Replace("-", string.Empty);
            byteArray_Uebertragung[0] = 0x00;

            foreach (byte dataByte in array)
            {
                // The byte compound addition wraps modulo 256, so only the low 8 bits of the sum
                // are kept.
                byteArray_Uebertragung[0] += dataByte;
            }

            // Subtracting from zero and casting to byte gives the two's complement. Adding it to
            // the sum of all record bytes therefore yields 0 modulo 256.
            byteArray_Uebertragung[0] = (byte)(0 - byteArray_Uebertragung[0]);

            message += BitConverter.ToString(byteArray_Uebertragung).Replace("-", string.Empty);
            return message;
        }

        /// <summary>
        /// Builds a type 04 record: byte count 2, address field 0000, then extendedAddress high
        /// byte first. This value becomes the upper 16 bits of the addresses in the data records
        /// that follow.
        /// </summary>
        static private string GenerateExtendedLinearAddressRecordLine(ushort extendedAddress)
        {
            byte[] message = new byte[6];
            message[0] = 0x02;                                  // 2 byte of data
            message[1] = 0x00;
            message[2] = 0x00;
            message[3] = 0x04;                                  // data of Extended Linear Address Record used for type = 04;
            message[4] = (byte)(extendedAddress >> 8);
            message[5] = (byte)(extendedAddress >> 0);
            return GenerateIntelHexLinePlusAddChecksum(message);
        }

        /// <summary>
        /// Builds a type 00 record from the count byte, the 16-bit address high byte first, and the
        /// data bytes. The count is cast to byte, and the callers here pass at most 16 bytes.
        /// </summary>
        static private string GenerateDataRecordLine(byte[] array, ushort address)
        {
            byte[] dataRecordStart = new byte[4];
            dataRecordStart[0] = (byte)array.Length;
            dataRecordStart[1] = (byte)(address >> 8);
            dataRecordStart[2] = (byte)(address >> 0);
            dataRecordStart[3] = 0x00;
            foreach (byte dataByte in array)
            {
                dataRecordStart = AddByteToArray(dataRecordStart, dataByte);
            }
            return GenerateIntelHexLinePlusAddChecksum(dataRecordStart);
        }

        /// <summary>
        /// A fixed End Of File record: count 00, address 0000, type 01, and checksum FF, which is
        /// the negation of the byte sum 0x01.
        /// </summary>
        static private string GenerateEndOfFileRecordLine()
        {
            // End of file inside Intel-Hex file:
            return ":00000001FF"; // this is the end of file !!!
        }
        
        // flag to debug without arguments:
        private static bool b_debug_the_tool = false;
        // global file path for debugging:
        private static string path_of_binary_container = @"C:\temp\Safety Container\Container_2025_01_13\safety.bin";
        // global file paths:
        private static string path_of_binary_container_iHex;
        /// <summary>
        /// Set by Main before any file is opened: this field holds the .bHex output path, and the
        /// field above it holds the .hex output path.
        /// </summary>
        private static string path_of_binary_container_binaryIHex;
        // global data for stream reader and writer:
        private static StreamReader streamReader = null;
        /// <summary>
        /// These shared reader and writer fields are checked for null and closed in Main's catch
        /// block.
        /// </summary>
        private static StreamWriter streamWriter = null;    
    }
}
