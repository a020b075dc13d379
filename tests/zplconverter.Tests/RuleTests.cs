using System;
using zplconverter.Utils;
using Xunit;

namespace zplconverter.Tests
{
    public class RuleTests
    {
        [Fact]
        public void Clean_removes_line_breaks_and_tabs_and_escapes_tilde()
        {
            Assert.Equal("^XA^FDa%7Eb^FS^XZ", ZPLCode.Clean("  ^XA\r\n\t^FDa~b^FS\f\n^XZ \n"));
        }

        [Fact]
        public void Serialize_counts_each_SN_by_its_step_with_padding_longest_first()
        {
            string code = ZPLCode.Serialize("^XA^SN1,1^FS^SN1,10^FS^SN007,2,Y^FS^XZ");

            Assert.Equal(
                "^XA^FD1^FS^FD1^FS^FD007^FS^XZ" +
                "^XA^FD2^FS^FD11^FS^FD009^FS^XZ" +
                "^XA^FD3^FS^FD21^FS^FD011^FS^XZ" +
                "^XA^FD4^FS^FD31^FS^FD013^FS^XZ" +
                "^XA^FD5^FS^FD41^FS^FD015^FS^XZ", code);
        }

        [Fact]
        public void Serialize_without_SN_is_an_error()
        {
            Exception error = Assert.Throws<Exception>(() => ZPLCode.Serialize("^XA^FDa^FS^XZ"));
            Assert.Contains("no ^SN command found", error.Message);
        }

        [Fact]
        public void IsValid_accepts_addresses_only()
        {
            Assert.True(IP.IsValid("192.0.2.10"));
            Assert.False(IP.IsValid("127.0.0.1:8080"));
            Assert.False(IP.IsValid("printer"));
        }
    }
}
