/*
 * Calls library code directly, with no program in between. It covers password-based encryption and
 * the hex and hash helpers, a TableSchema carried through its own serialization and cipher,
 * ExclusionService waiting on an abandoned named mutex, and RegistryHelper's conversion between
 * RVType and value objects. Each test stands alone; only the mutex test uses extra threads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using DORTAVO.Common;
using DORTAVO.Installer;
using DORTAVO.Security.Cryptography;
using DORTAVO.Xml.Serialization;
using Xunit;

namespace Backend.Tests
{
    /// <summary>Library calls that no program of this tree makes: 001's CryptoSecurity, 007, 003's RegistryHelper and 010's ExclusionService.</summary>
    public class LibraryTests
    {
        /// <summary>
        /// The non-ASCII characters make the round trip cover multi-byte UTF-8 sequences.
        /// </summary>
        private static readonly byte[] Data = Encoding.UTF8.GetBytes("connection text 接続");

        [Fact]
        public void CryptoSecurityDecryptsWithTheSamePasswordOnly()
        {
            byte[] encrypted = CryptoSecurity.Encrypt(Data, "ticket");

            Assert.NotEqual(Data, encrypted);
            Assert.Equal(Data, CryptoSecurity.Decrypt(encrypted, "ticket"));
            // A wrong password may either throw CryptographicException or yield other bytes; both
            // pass, and only a decrypt back to the original data fails the test.
            try
            {
                Assert.NotEqual(Data, CryptoSecurity.Decrypt(encrypted, "other"));
            }
            catch (CryptographicException)
            {
            }
        }

        [Fact]
        public void CryptoSecurityHexTextAndHash()
        {
            Assert.Equal("0AFF00", CryptoSecurity.ByteArrayToHexString(new byte[] { 0x0a, 0xff, 0x00 }));
            Assert.Equal(new byte[] { 0x0a, 0xff, 0x00 }, CryptoSecurity.HexStringToByteArray("0aff00"));
            // An odd-length string takes its first digit as a byte of its own: "ABC" becomes 0x0A
            // then 0xBC.
            Assert.Equal(new byte[] { 0x0a, 0xbc }, CryptoSecurity.HexStringToByteArray("ABC"));
            // Empty text gives an empty array, while other text gives 20 bytes, the length of a
            // SHA-1 digest.
            Assert.Empty(CryptoSecurity.GenerateSHA1Key(""));
            Assert.Equal(20, CryptoSecurity.GenerateSHA1Key("text").Length);
        }

        [Fact]
        public void TableSchemaSurvivesSerializationAndItsCrypto()
        {
            TableSchema schema = new TableSchema("Customer", "dbo.Customer", new List<ColumnSchema>
            {
                new ColumnSchema { m_columnIndex = 0, m_columnName = "Code", m_columnID = "[Code]", m_columntype = "Int32", m_isPrimaryKey = true },
                new ColumnSchema { m_columnIndex = 1, m_columnName = "Name", m_columnID = "[Name]", m_columntype = "String", m_isEncrypted = true },
            });

            // The stream comes back through an out parameter; ToArray copies its whole content
            // whatever its position.
            TableSchema.Serialize(out MemoryStream stream, schema);
            byte[] encrypted = TableSchemaCryptoSecurity.Encrypt(stream.ToArray(), "key");
            byte[] decrypted = TableSchemaCryptoSecurity.Decrypt(encrypted, "key");
            TableSchema loaded = TableSchema.Deserialize(new MemoryStream(decrypted));

            Assert.NotEqual(stream.ToArray(), encrypted);
            Assert.Equal(new[] { "Customer", "dbo.Customer" }, new[] { loaded.TableName, loaded.TableID });
            Assert.Equal(schema.ColumnSchemaList, loaded.ColumnSchemaList);
        }

        /// <summary>
        /// A second instance (the mutex is held, so the constructor takes the Running branch that
        /// Mono can run) waits for a holder that ends without releasing, and leaves the mutex free.
        /// </summary>
        [Fact]
        public void ExclusionServiceWaitsForAnAbandonedMutexAndLeavesItFree()
        {
            string key = "BackendTests" + Guid.NewGuid().ToString("N");
            ManualResetEvent held = new ManualResetEvent(false), end = new ManualResetEvent(false), released = new ManualResetEvent(false);
            // The holder creates the mutex already owned, signals, and then ends without
            // ReleaseMutex, which leaves the mutex abandoned. GC.KeepAlive stops the Mutex object
            // from being collected while the thread waits.
            Thread holder = new Thread(() => { Mutex owned = new Mutex(true, key); held.Set(); end.WaitOne(); GC.KeepAlive(owned); });
            holder.Start();
            // The service is only constructed once the mutex is held, so it must report Running.
            held.WaitOne();

            using (ExclusionService service = new ExclusionService(key))
            {
                Assert.Equal(ExclusionService.State.Running, service.ApplicationState);
                // Subscribing before the wait thread starts means the event cannot be raised
                // before anyone listens.
                service.MutexReleased += (sender, e) => released.Set();
                service.StartWaitMutexReleaseThread();
                // The holder ends only after the wait thread is running, so the service really
                // meets an abandoned mutex.
                end.Set();

                Assert.True(released.WaitOne(10000));
                // Acquiring the mutex afresh proves the service's thread did not keep it; it is
                // released on this same thread, which owns it.
                using (Mutex mutex = new Mutex(false, key))
                {
                    Assert.True(mutex.WaitOne(10000));
                    mutex.ReleaseMutex();
                }
            }
        }

        [Fact]
        public void RegistryHelperConvertsOnlyTheTypesItKnows()
        {
            // DWORD text becomes a long, and String is passed through unchanged. MultiString has
            // no conversion and gives null.
            Assert.Equal(42L, RegistryHelper.GetValueTypeObject(RVType.DWORD, "42"));
            Assert.Equal("text", RegistryHelper.GetValueTypeObject(RVType.String, "text"));
            Assert.Null(RegistryHelper.GetValueTypeObject(RVType.MultiString, "a"));
            Assert.Equal("DWORD", RegistryHelper.GetValueTypeString(RVType.DWORD));
            // A value outside the enum gets the fallback text instead of an exception.
            Assert.Equal("エラー", RegistryHelper.GetValueTypeString((RVType)99));
        }
    }
}
