/*
 * Registers three exports that expose the AES helpers to scripts using strings only. Each export
 * first checks that the caller is this resource itself, then converts text and key with UTF-8 and
 * the IV and ciphertext with Base64. Success returns false followed by the result, and any other
 * failure returns true followed by the exception message. A call from another resource returns an
 * empty array and only logs a message.
 */
namespace rc.Server
{
    using System;
    using CitizenFX.Core;
    using CitizenFX.Core.Native;

    public class ServerMain : BaseScript
    {
        /// <summary>
        /// A distinct type lets the wrong-caller case be caught before the general handler and
        /// logged instead of returned.
        /// </summary>
        private class BadUsageException : Exception
        {
            public BadUsageException(string message) : base(message)
            { }
        }

        public ServerMain()
        {
            // Exports
            Exports.Add("Internal_GenerateIV", new Func<object[]>(Lua_GenerateIV));
            // Arguments arrive in the order text, key, IV, matching the Lua_Encrypt and
            // Lua_Decrypt parameters.
            Exports.Add("Internal_Encrypt", new Func<string, string, string, object[]>(Lua_Encrypt));
            Exports.Add("Internal_Decrypt", new Func<string, string, string, object[]>(Lua_Decrypt));
        }

        private static object[] Lua_GenerateIV()
        {
            try
            {
                // Only calls made from inside this same resource pass this check.
                if (API.GetInvokingResource() != API.GetCurrentResourceName())
                {
                    throw new BadUsageException("Please use the lua based exports!");
                }

                // A 16-byte IV encodes to 24 Base64 characters.
                return new object[] { false, ToBase64(Cryptography.Aes.GenerateIV()) };
            }
            catch (BadUsageException e)
            {
                Console.WriteLine(e.Message);
                // The caller gets no flag and no value, unlike the two-element error result.
                return new object[] { };
            }
            catch (Exception e)
            {
                // Any other failure is reported as an error, for example an IV that is not valid
                // Base64 or does not decode to 16 bytes.
                return new object[] { true, e.Message };
            }
        }

        private static object[] Lua_Encrypt(string plainText, string key, string IV)
        {
            try
            {
                if (API.GetInvokingResource() != API.GetCurrentResourceName())
                {
                    throw new BadUsageException("Please use the lua based exports!");
                }

                // UTF-8 keeps every character of text and key, so the text comes back as it was
                // after decrypting.
                return new object[] { false, ToBase64(Cryptography.Aes.Encrypt(System.Text.Encoding.UTF8.GetBytes(plainText), System.Text.Encoding.UTF8.GetBytes(key), FromBase64(IV))) };
            }
            catch (BadUsageException e)
            {
                Console.WriteLine(e.Message);
                return new object[] { };
            }
            catch (Exception e)
            {
                return new object[] { true, e.Message };
            }
        }

        private static object[] Lua_Decrypt(string cipherText, string key, string IV)
        {
            try
            {
                if (API.GetInvokingResource() != API.GetCurrentResourceName())
                {
                    throw new BadUsageException("Please use the lua based exports!");
                }

                // The cipherText and IV must be the Base64 strings from Lua_Encrypt and
                // Lua_GenerateIV; the bytes are decoded as UTF-8 to match the encoding used there.
                return new object[] { false, System.Text.Encoding.UTF8.GetString(Cryptography.Aes.Decrypt(FromBase64(cipherText), System.Text.Encoding.UTF8.GetBytes(key), FromBase64(IV))) };
            }
            catch (BadUsageException e)
            {
                Console.WriteLine(e.Message);
                return new object[] { };
            }
            catch (Exception e)
            {
                // A wrong key surfaces here as a message rather than garbled text, when the
                // padding check in Decrypt fails.
                return new object[] { true, e.Message };
            }
        }

        private static string ToBase64(byte[] input)
        {
            return Convert.ToBase64String(input);
        }

        private static byte[] FromBase64(string input)
        {
            return Convert.FromBase64String(input);
        }

        // This method will print the passed in bytes as decimal values for debugging.
        public static void PrintBytes(byte[] buffer)
        {
            // The start and end markers frame the values of a single buffer in the log.
            Debug.WriteLine("---Start---");
            foreach (byte _byte in buffer)
            {
                // Each value is followed by a tab, so the whole buffer prints on one line.
                Debug.Write("{0}\t", _byte);
            }
            Debug.WriteLine("----End----");
        }

        /// <summary>
        /// Registers a command with this name that prints a fixed reply to the server log.
        /// </summary>
        [Command("hello_server")]
        public void HelloServer()
        {
            Debug.WriteLine("Sure, hello.");
        }
    }
}
