using System;
using System.IO;
using BRIRONO.DormeRo.Client.Platform.Client;
using BRIRONO.DormeRo.Licensing;
using Xunit;

namespace DormeRo.Tests
{
    public class ClientTests
    {
        /// <summary>
        /// The licence nag is timed by the run time that TotalRuntime keeps in a fixed record of the
        /// data folder's sqlite3.dll; a record it cannot read back stops the count.
        /// </summary>
        [Fact]
        public void TotalRuntime_ReadsBackTheRunTimeItWrites()
        {
            SharedDataFolder.Ensure();
            string path = Path.Combine(SharedDataFolder.Path, "sqlite3.dll");
            byte[] file = new byte[327100];
            byte[] record = LicenseServerLib.E2PdMd5(BitConverter.GetBytes(TimeSpan.FromHours(5).Ticks), 20, 20);
            record.CopyTo(file, 327000);
            File.WriteAllBytes(path, file);

            TotalRuntime.UpdateNow();

            Assert.NotNull(TotalRuntime.CurrentValue);
            byte[] written = new byte[54];
            Array.Copy(File.ReadAllBytes(path), 327000, written, 0, 54);
            Assert.True(BitConverter.ToInt64(LicenseServerLib.D2PdMd5(written), 0) > TimeSpan.FromHours(5).Ticks);
        }
    }
}
