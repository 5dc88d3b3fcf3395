/*
 * Checks HamDungChung's static helpers with xUnit: code-to-text lookups, accent removal, date
 * formatting, MD5 hashing, a text length check, and lookups in XML files. The two file tests
 * change the working directory because the helpers find their XML files relative to it, and they
 * restore it in finally. The disease test also clears a private static cache by reflection, so its
 * first lookup really goes to disk.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using Xunit;

namespace CongGDBHYT_V2.Tests
{
    public class HamDungChungTests
    {
        [Fact]
        public void CodeTextsNameKnownCodesAndShowUnknownOnes()
        {
            // Codes are trimmed before lookup, blank input gives "", and unknown codes come back
            // with the code in parentheses.
            Assert.Equal("Tra cứu hợp lệ", HamDungChung.GetLoiTraCuu(" 000 "));
            Assert.Equal("", HamDungChung.GetLoiTraCuu("  "));
            Assert.Equal("Lỗi không xác định (999)", HamDungChung.GetLoiTraCuu("999"));
            Assert.Equal("Thẻ đã thu hồi", HamDungChung.GiaiThichMaThe("110"));
            // GiaiThichMaThe words an unknown code differently from the other lookups.
            Assert.Equal("Không rõ mã: 999", HamDungChung.GiaiThichMaThe("999"));
            Assert.Equal("Xin ra viện", HamDungChung.GetTenLoaiRaVien("4"));
            // On null, GetTenLoaiRaVien gives the unknown text with empty parentheses, while
            // GetLyDoVaoVien gives "" (checked below).
            Assert.Equal("Không xác định ()", HamDungChung.GetTenLoaiRaVien(null));
            Assert.Equal("Tử vong", HamDungChung.GetKetQuaDieuTri("5"));
            Assert.Equal("Không xác định (8)", HamDungChung.GetKetQuaDieuTri("8"));
            Assert.Equal("Cấp cứu", HamDungChung.GetLyDoVaoVien(" 2 "));
            Assert.Equal("", HamDungChung.GetLyDoVaoVien(null));
            Assert.Equal("Không xác định (9)", HamDungChung.GetLyDoVaoVien("9"));
        }

        [Fact]
        public void AccentsAreRemoved()
        {
            // Đ becomes D, and tone marks are removed from both upper and lower case letters.
            Assert.Equal("Nguyen Van Duc Anh Yen", HamDungChung.Bo_dau("Nguyễn Văn Đức Ánh Yến"));
            Assert.Equal("dieu tri noi tru", HamDungChung.Bo_dau("điều trị nội trú"));
        }

        [Fact]
        public void DatesAreFormattedAndShortInputGivesEmpty()
        {
            // The 12-digit yyyyMMddHHmm form gives dd/MM/yyyy HH:mm, a 14-digit form drops its
            // seconds, and a date without a time gives "".
            Assert.Equal("02/10/2025 13:15", HamDungChung.DinhDangNgayGio("202510021315"));
            Assert.Equal("02/10/2025 13:15", HamDungChung.DinhDangNgayGio("20251002131500"));
            Assert.Equal("", HamDungChung.DinhDangNgayGio("20251002"));
            Assert.Equal("", HamDungChung.DinhDangNgayGio(null));
        }

        [Fact]
        public void Md5IsLowercaseHexOfUtf8()
        {
            // The expected value is MD5 of "abc" in lowercase hex, and non-ASCII input still gives
            // 32 hex digits.
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", HamDungChung.MaHoaMD5("abc"));
            Assert.Equal(32, HamDungChung.MaHoaMD5("Bệnh").Length);
        }

        [Fact]
        public void TextCheckRejectsBlankShortAndOver4000Bytes()
        {
            // Whitespace alone counts as blank.
            Assert.False(HamDungChung.KiemTraNoiDungText("   ", "Chẩn đoán", out string loi));
            Assert.Equal("Chẩn đoán bị trống", loi);
            // Text that is too short after trimming fails, but the message quotes the value
            // untrimmed.
            Assert.False(HamDungChung.KiemTraNoiDungText("   ngắn   ", "Chẩn đoán", out loi));
            Assert.Equal("Chẩn đoán = [   ngắn   ]  thiếu chi tiết", loi);
            // Exactly 4000 ASCII bytes is still within the limit, and success sets the message to
            // "".
            Assert.True(HamDungChung.KiemTraNoiDungText(new string('a', 4000), "X", out loi));
            Assert.Equal("", loi);
            // 2000 "ệ" are 6000 UTF-8 bytes though only 2000 characters.
            Assert.False(HamDungChung.KiemTraNoiDungText(new string('ệ', 2000), "X", out loi));
            Assert.Equal("X vượt 6000 byte UTF-8 (giới hạn 4000)", loi);
        }

        [Fact]
        public void DiseaseNamesComeFromTheShippedFile()
        {
            string before = Directory.GetCurrentDirectory();
            try
            {
                // As at a start: a folder without the file gives an error, and a later call
                // reads the file once it is there.
                typeof(HamDungChung).GetField("_maBenhPL2Cache", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
                Directory.SetCurrentDirectory(TestSupport.NewFolder());
                // A missing file gives an error text instead of throwing.
                Assert.StartsWith("Lỗi đọc XML: ", HamDungChung.GetMaBenhPL2("A00"));
                // The program reads MaBenhPL2.xml from the folder it runs in, beside the exe.
                Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
                Assert.Equal("Bệnh tả", HamDungChung.GetMaBenhPL2("A00"));
                // A lowercase code still matches, so the lookup ignores case.
                Assert.Equal("Viêm phổi, tác nhân không xác định", HamDungChung.GetMaBenhPL2("j18"));
                // A code absent from the file gives "Không tồn tại".
                Assert.Equal("Không tồn tại", HamDungChung.GetMaBenhPL2("Z99"));
            }
            finally
            {
                // The cache keeps what it read from BaseDirectory after the working directory is
                // restored.
                Directory.SetCurrentDirectory(before);
            }
        }

        [Fact]
        public void FacilityNameIsReadFromTheLocalList()
        {
            string before = Directory.GetCurrentDirectory();
            try
            {
                Directory.SetCurrentDirectory(TestSupport.NewFolder());
                // The second entry has no TEN_CSKCB on purpose.
                File.WriteAllText("DM_CSKCB.xml",
                    "<DM><CHI_TIET><MA_CSKCB>79001</MA_CSKCB><TEN_CSKCB>Bệnh viện A</TEN_CSKCB></CHI_TIET>" +
                    "<CHI_TIET><MA_CSKCB>79002</MA_CSKCB></CHI_TIET></DM>", Encoding.UTF8);
                Assert.Equal("Bệnh viện A", HamDungChung.Lay_CSKCB1("79001"));
                // An entry without a name and a code not in the list both give the string "False",
                // so a caller can't tell these two cases apart.
                Assert.Equal("False", HamDungChung.Lay_CSKCB1("79002"));
                Assert.Equal("False", HamDungChung.Lay_CSKCB1("79003"));
            }
            finally
            {
                Directory.SetCurrentDirectory(before);
            }
        }
    }
}
