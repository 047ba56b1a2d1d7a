/*
 * Tests the user lookups directly against the real program's settings: names come from the
 * directory with fallbacks for unknown ids and unconfigured tenants, and avatars are copied once
 * into the upload folder's avatar folder as host_userid plus the picture's extension. Unknown
 * users get the default picture, and an id that tries to leave the avatar folder gets it too, with
 * nothing written outside.
 */
using System.IO;
using app.Business;
using Xunit;

namespace app.Tests
{
    public class UserTests
    {
        [Fact]
        public void GetNameReadsTheDirectoryAndFallsBackForUnknownUsers()
        {
            using var factory = TestApp.Start();
            // Creating a client starts the host, and only then does Program set Context.Settings
            // and the upload path these static lookups read.
            factory.CreateClient();
            Assert.Equal("张三", User.GetName("localhost", "zhangsan"));
            // An empty tenant has no settings, so the lookup gives "".
            Assert.Equal("", User.GetName("", "zhangsan"));
            Assert.Equal("unknown-user-0123", User.GetName("127.0.0.1", "-unknown-user-0123456789"));
            Assert.Equal("-Unknown-User-0123456789", User.GetName("localhost", "-unknown-user-0123456789"));
            // Each lookup is asked twice so a repeated call must give the same answer as the
            // first.
            Assert.Equal("-Unknown-User-0123456789", User.GetName("localhost", "-unknown-user-0123456789"));
            Assert.Equal("", User.GetName("localhost", "12345678"));
            Assert.Equal("", User.GetName("localhost", "12345678"));
        }

        [Fact]
        public void GetAvatarDownloadsOnceAndKeepsInsideTheAvatarFolder()
        {
            using var factory = TestApp.Start();
            factory.CreateClient();
            string folder = TestApp.Upload + "/avatar/";
            Assert.Equal("/avatar/localhost_face-png.png", User.GetAvatar("localhost", "face-png"));
            Assert.Equal("/avatar/localhost_face-jpg.jpg", User.GetAvatar("localhost", "face-jpg"));
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(folder + "localhost_face-png.png"));
            // The copies are overwritten, so the next two calls prove the pictures are not fetched
            // again.
            File.WriteAllBytes(folder + "localhost_face-png.png", new byte[] { 9 });
            File.WriteAllBytes(folder + "localhost_face-jpg.jpg", new byte[] { 9 });
            Assert.Equal("/avatar/localhost_face-png.png", User.GetAvatar("localhost", "face-png"));
            Assert.Equal("/avatar/localhost_face-jpg.jpg", User.GetAvatar("localhost", "face-jpg"));
            Assert.Equal(new byte[] { 9 }, File.ReadAllBytes(folder + "localhost_face-png.png"));

            // A user not in the directory gets /avatar.png, yet a copy of it is stored, and the
            // next call returns that stored copy.
            Assert.Equal("/avatar.png", User.GetAvatar("localhost", "nobody"));
            Assert.Equal(File.ReadAllBytes("wwwroot/avatar.png"), File.ReadAllBytes(folder + "localhost_nobody.png"));
            Assert.Equal("/avatar/localhost_nobody.png", User.GetAvatar("localhost", "nobody"));

            // An id climbing out of the avatar folder gives the default picture and leaves no file
            // above it.
            Assert.Equal("/avatar.png", User.GetAvatar("localhost", "../../../escape"));
            Assert.False(File.Exists(TestApp.Upload + "/escape.png"));
        }
    }
}
