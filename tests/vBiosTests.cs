/*
 * Builds small ROM images in temporary files, opens them with vBios and checks what its properties
 * report before and after edits. MakeRom puts the legacy PCI data structure at 0x40, so its
 * indicator byte sits at 0x55, and can append a UEFI image at 0x10000 whose own structure is at
 * 0x1001C. Edits that change legacy bytes must be followed by setting IsValidChecksum to true,
 * because nothing else repairs the sum.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using HD7xxx_Series_UEFI_Patch_Tool.Bios;
using Xunit;

namespace HD7xxx_Series_UEFI_Patch_Tool.Tests
{
    /// <summary>
    /// Each job of the window, calling vBios in the order its handler does.
    /// </summary>
    public class vBiosTests
    {
        /// <summary>
        /// Writes a 64 KB legacy image with a right checksum to a temporary file, followed by an
        /// activated 64 KB UEFI image of revision 0x0123 when uefi is set. edit changes the bytes
        /// last. Returns the file's path.
        /// </summary>
        private static String MakeRom(bool uefi, Action<byte[]> edit = null)
        {
            // The legacy part is exactly 0x10000 bytes, the smallest file the constructor accepts.
            byte[] rom = new byte[uefi ? 0x20000 : 0x10000];

            rom[0] = 0x55;
            rom[1] = 0xAA;
            // 0x7F blocks of 512 bytes make LegacySize 0xFE00, so sums and tag scans stop below
            // that offset.
            rom[2] = 0x7F;
            rom[0x18] = 0x40;
            Encoding.ASCII.GetBytes("PCIR").CopyTo(rom, 0x40);
            // 0x55 is 0x40 + 0x15; bit 0x80 marks the legacy image as the last one, so
            // IsUEFIActivated reads false.
            rom[0x55] = (byte)(uefi ? 0x00 : 0x80);
            // The trailing \r\n is not printable, which ends the version scan after
            // "015.012.000.004.000000".
            Encoding.ASCII.GetBytes("ATOMBIOSBK-AMD VER015.012.000.004.000000\r\n").CopyTo(rom, 0x100);

            byte sum = 0;
            for (int i = 0; i < 0x7F * 512; i++)
            {
                sum += rom[i];
            }
            // Byte 0x21 is still 0 while summing, so storing the negated sum makes the range wrap
            // to exactly 0 modulo 256.
            rom[0x21] = (byte)-sum;

            if (uefi)
            {
                // The ROM signature at 0x10000 and the EFI signature at 0x10004 are the two checks
                // IsValidUEFI makes.
                new byte[] { 0x55, 0xAA, 0x80, 0x00, 0xF1, 0x0E, 0x00, 0x00 }.CopyTo(rom, 0x10000);
                // The 0x1C pointer is relative to the UEFI image, so UEFIVersion looks at 0x1001C.
                rom[0x10018] = 0x1C;
                Encoding.ASCII.GetBytes("PCIR").CopyTo(rom, 0x1001C);
                // Little-endian 0x0123 reads back as "291".
                rom[0x1001C + 0x12] = 0x23;
                rom[0x1001C + 0x13] = 0x01;
            }

            // Edits run after the checksum is set, so any edit inside the first 0xFE00 bytes
            // breaks it.
            if (edit != null)
            {
                edit(rom);
            }

            String path = Path.GetTempFileName();
            File.WriteAllBytes(path, rom);
            return path;
        }

        [Fact]
        public void Open_ReadsTheStatus()
        {
            vBios bios = new vBios(MakeRom(true));

            Assert.Equal("015.012.000.004.000000", bios.ATOMBIOSVersion);
            Assert.Equal("291", bios.UEFIVersion);
            Assert.True(bios.IsValidUEFI);
            Assert.True(bios.IsUEFIActivated);
            Assert.True(bios.IsValidChecksum);
        }

        [Fact]
        public void Open_LegacyOnlyImage_ShowsUEFIMissing()
        {
            // Changing the tag's first byte leaves no match, so ATOMBIOSVersion returns "".
            vBios bios = new vBios(MakeRom(false, rom => rom[0x100] = (byte)'X'));

            Assert.Equal("", bios.ATOMBIOSVersion);
            // Without a UEFI part, the pointer read at 0x10018 lies past the end of the bytes.
            Assert.ThrowsAny<Exception>(() => bios.UEFIVersion);
            Assert.False(bios.IsUEFIActivated);
            Assert.False(bios.IsValidUEFI);
        }

        [Fact]
        public void Open_FileThatIsNoVideoBios_Throws()
        {
            String tooShort = Path.GetTempFileName();
            // 0xFFFF bytes is one short of the 0x10000 minimum.
            File.WriteAllBytes(tooShort, new byte[0xFFFF]);

            Assert.Throws<InvalidDataException>(() => new vBios(tooShort));
            Assert.Throws<InvalidDataException>(() => new vBios(MakeRom(false, rom => rom[1] = 0x00)));
            // 0x44 points four bytes into "PCIR", so the signature check fails.
            Assert.Throws<InvalidDataException>(() => new vBios(MakeRom(false, rom => rom[0x18] = 0x44)));
        }

        [Fact]
        public void AddUEFI_CopiesTheDonorsRegion()
        {
            vBios bios = new vBios(MakeRom(false));
            Assert.False(bios.IsValidUEFI);

            vBios donor = new vBios(MakeRom(true));
            Assert.True(donor.IsValidUEFI && (donor.UEFIVersion != ""));
            bios.UEFI = donor.UEFI;

            Assert.True(bios.IsValidUEFI);
            Assert.Equal("291", bios.UEFIVersion);
            Assert.Equal(donor.UEFI, bios.UEFI);
        }

        [Fact]
        public void AddUEFI_DonorWithoutUEFI_IsRejected()
        {
            Assert.False(new vBios(MakeRom(false)).IsValidUEFI);

            // Both signatures still match, but the structure pointer misses "PCIR", so only
            // UEFIVersion throws.
            vBios broken = new vBios(MakeRom(true, rom => rom[0x10018] = 0x20));
            Assert.True(broken.IsValidUEFI);
            Assert.ThrowsAny<Exception>(() => broken.UEFIVersion);
        }

        [Fact]
        public void RemoveUEFI_BlanksTheRegion()
        {
            vBios bios = new vBios(MakeRom(true));
            Assert.True(bios.IsValidUEFI);

            List<byte> cleanUEFI = new List<byte>(0x10000);
            for (int i = 0; i < 0x10000; i++)
            {
                cleanUEFI.Add(0xFF);
            }
            bios.UEFI = cleanUEFI;
            // Replacing the UEFI bytes leaves the legacy indicator byte alone; it must be set on
            // its own.
            bios.IsUEFIActivated = false;

            Assert.False(bios.IsValidUEFI);
            Assert.False(bios.IsUEFIActivated);
            Assert.Throws<InvalidDataException>(() => bios.UEFIVersion);
            Assert.Equal(cleanUEFI, bios.UEFI);
        }

        [Fact]
        public void ActivateUEFI_TogglesTheLastImageBit()
        {
            vBios bios = new vBios(MakeRom(true));

            bios.IsUEFIActivated = false;
            Assert.False(bios.IsUEFIActivated);
            // Setting bit 0x80 changes the sum by 0x80 and the checksum byte is not adjusted.
            Assert.False(bios.IsValidChecksum);

            Assert.True(bios.IsValidUEFI);
            bios.IsUEFIActivated = true;
            Assert.True(bios.IsUEFIActivated);
            // Clearing the bit restores the original bytes, so the sum is 0 again.
            Assert.True(bios.IsValidChecksum);
        }

        [Fact]
        public void FixChecksum_MakesTheLegacyImageAddUpToZero()
        {
            vBios bios = new vBios(MakeRom(true, rom => rom[0x200] = 0x5A));
            Assert.False(bios.IsValidChecksum);

            // Setting false has no effect.
            bios.IsValidChecksum = false;
            Assert.False(bios.IsValidChecksum);

            // Subtracts the current sum, 0x5A, from byte 0x21, bringing the total back to 0.
            bios.IsValidChecksum = true;
            Assert.True(bios.IsValidChecksum);
        }

        [Fact]
        public void SaveAs_WritesTheEditedImage()
        {
            vBios bios = new vBios(MakeRom(false));
            bios.UEFI = new vBios(MakeRom(true)).UEFI;
            bios.IsUEFIActivated = true;
            // Fixed last, after clearing bit 0x80 at 0x55 shifted the sum.
            bios.IsValidChecksum = true;

            String path = Path.GetTempFileName();
            bios.SaveToFile(path);

            vBios saved = new vBios(path);
            // 0x10000 legacy bytes plus the donor's 0x10000 UEFI bytes.
            Assert.Equal(0x20000, File.ReadAllBytes(path).Length);
            Assert.True(saved.IsUEFIActivated);
            Assert.True(saved.IsValidChecksum);
            Assert.Equal("291", saved.UEFIVersion);
        }
    }
}
