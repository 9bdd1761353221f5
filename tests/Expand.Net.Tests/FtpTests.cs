using System;
using Expand.Net;
using Xunit;

namespace Expand.Net.Tests
{
    public class FtpTests
    {
        [Fact]
        public void ListingParsersReadEachStyle()
        {
            var info = new FtpFileInfo();
            info.Parse("drwxr-x---   2 owner group      4096 Mar 05  2019 my dir");
            Assert.True(info.IsDirectory);
            Assert.Equal("my dir", info.FileName);
            Assert.Equal(new DateTime(2019, 3, 5), info.ModifiedDate);
            Assert.Equal(FtpFilePermissions.Read | FtpFilePermissions.Execute, info.Group);

            info.Parse("lrwxrwxrwx 1 root root 7 Jan 02 10:30 link -> target");
            Assert.True(info.IsLink);
            Assert.Equal("link", info.FileName);

            info.Parse("03-15-21  02:15PM              1024 report.txt");
            Assert.Equal(new DateTime(2021, 3, 15, 14, 15, 0), info.ModifiedDate);
            Assert.Equal(1024, info.Size);
            Assert.Equal("report.txt", info.FileName);

            info.Parse("QSYS 12288 13/05/20 09:00:00 *FILE MYLIB.FILE");
            Assert.True(info.IsDirectory);
            Assert.Equal(12288, info.Size);
            Assert.Equal("MYLIB.FILE", info.FileName);

            var built = new FtpFileInfo { FileName = "x y.txt", Size = 42, ModifiedDate = new DateTime(2020, 1, 2, 3, 4, 0) };
            foreach (DirListingStyle style in new[] { DirListingStyle.Unix, DirListingStyle.MsDos })
            {
                info.Parse(built.Build(style));
                Assert.Equal("x y.txt", info.FileName);
                Assert.Equal(42, info.Size);
                Assert.Equal(new DateTime(2020, 1, 2), info.ModifiedDate.Date);
            }
        }
    }
}
