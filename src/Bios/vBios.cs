using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace HD7xxx_Series_UEFI_Patch_Tool.Bios
{
    /// <summary>
    /// A video BIOS image of an HD 7xxx card: the legacy ATOM BIOS in the first 64 KB and the UEFI
    /// image in the rest of the file. Both are PCI expansion ROM images.
    /// </summary>
    public class vBios
    {
        private const int UEFIOffset = 0x10000;

        private static readonly byte[] ROMSignature = { 0x55, 0xAA };
        private static readonly byte[] EFISignature = { 0xF1, 0x0E, 0x00, 0x00 };
        private static readonly byte[] PCIRSignature = Encoding.ASCII.GetBytes("PCIR");
        private static readonly byte[] ATOMBIOSTag = Encoding.ASCII.GetBytes("ATOMBIOSBK-AMD VER");

        private List<byte> content;

        public vBios(String fileName)
        {
            content = new List<byte>(File.ReadAllBytes(fileName));

            if (content.Count < UEFIOffset)
            {
                throw new InvalidDataException("File is too small for a video BIOS");
            }

            if (!Holds(0, ROMSignature))
            {
                throw new InvalidDataException("File does not start with a ROM signature");
            }

            if (!Holds(LegacyPCIR, PCIRSignature))
            {
                throw new InvalidDataException("File has no PCI data structure");
            }
        }

        public String ATOMBIOSVersion
        {
            get
            {
                for (int i = 0; i < LegacySize; i++)
                {
                    if (Holds(i, ATOMBIOSTag))
                    {
                        StringBuilder version = new StringBuilder();

                        for (int j = i + ATOMBIOSTag.Length; j < LegacySize && content[j] >= 0x20 && content[j] <= 0x7E; j++)
                        {
                            version.Append((char)content[j]);
                        }

                        return version.ToString();
                    }
                }

                return "";
            }
        }

        public bool IsValidUEFI
        {
            get
            {
                return Holds(UEFIOffset, ROMSignature) && Holds(UEFIOffset + 4, EFISignature);
            }
        }

        /// <summary>
        /// The code revision of the UEFI image. Throws when its PCI data structure is missing.
        /// </summary>
        public String UEFIVersion
        {
            get
            {
                int pcir = UEFIOffset + ReadWord(UEFIOffset + 0x18);

                if (!Holds(pcir, PCIRSignature))
                {
                    throw new InvalidDataException("UEFI image has no PCI data structure");
                }

                return ReadWord(pcir + 0x12).ToString();
            }
        }

        /// <summary>
        /// True while the legacy image is not marked as the last image, so the UEFI image after it
        /// is used. Setting it leaves the checksum as it is.
        /// </summary>
        public bool IsUEFIActivated
        {
            get
            {
                return (content[LegacyPCIR + 0x15] & 0x80) == 0;
            }
            set
            {
                int indicator = LegacyPCIR + 0x15;

                content[indicator] = (byte)(value ? content[indicator] & 0x7F : content[indicator] | 0x80);
            }
        }

        /// <summary>
        /// True when the legacy image adds up to 0. Setting it to true fixes the checksum byte.
        /// </summary>
        public bool IsValidChecksum
        {
            get
            {
                return LegacySum == 0;
            }
            set
            {
                if (value)
                {
                    content[0x21] = (byte)(content[0x21] - LegacySum);
                }
            }
        }

        /// <summary>
        /// Every byte from 0x10000 to the end of the image.
        /// </summary>
        public List<byte> UEFI
        {
            get
            {
                return content.GetRange(UEFIOffset, content.Count - UEFIOffset);
            }
            set
            {
                content.RemoveRange(UEFIOffset, content.Count - UEFIOffset);
                content.AddRange(value);
            }
        }

        public void SaveToFile(String fileName)
        {
            File.WriteAllBytes(fileName, content.ToArray());
        }

        private int LegacySize
        {
            get
            {
                return content[2] * 512;
            }
        }

        private int LegacyPCIR
        {
            get
            {
                return ReadWord(0x18);
            }
        }

        private byte LegacySum
        {
            get
            {
                byte sum = 0;

                for (int i = 0; i < LegacySize; i++)
                {
                    sum += content[i];
                }

                return sum;
            }
        }

        private int ReadWord(int offset)
        {
            return content[offset] | (content[offset + 1] << 8);
        }

        private bool Holds(int offset, byte[] bytes)
        {
            if (offset + bytes.Length > content.Count)
            {
                return false;
            }

            for (int i = 0; i < bytes.Length; i++)
            {
                if (content[offset + i] != bytes[i])
                {
                    return false;
                }
            }

            return true;
        }
    }
}
