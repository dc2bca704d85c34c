/*
 * Checks that SecurityHelper's decryption undoes its encryption and that decryption expects Base64
 * text.
 */
using System;
using Xunit;

namespace GPUTrayIcon.Tests
{
    public class SecurityHelperTests
    {
        [Fact]
        public void An_encrypted_text_decrypts_to_itself()
        {
            string source = "<GPUOverClockConfig><Model Name=\"G750JM\" /></GPUOverClockConfig>";
            string encrypted = SecurityHelper.create_encrypted_string(source);
            Assert.NotEqual(source, encrypted);
            Assert.Equal(source, SecurityHelper.create_decrypted_string(encrypted));
        }

        [Fact]
        public void Input_that_is_not_Base64_throws()
        {
            // A space and "!" lie outside the Base64 alphabet, so the input is rejected with a
            // FormatException.
            Assert.Throws<FormatException>(() => SecurityHelper.create_decrypted_string("not base64!"));
        }
    }
}
