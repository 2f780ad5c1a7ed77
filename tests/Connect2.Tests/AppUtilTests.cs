/*
 * Checks where FileNamingHelper places files received from a phone. A picture must land in the
 * pictures folder, inside a subfolder named by the device ID. A file name or device ID that climbs
 * to a parent folder must be refused with UnauthorizedAccessException. The locator is created
 * first so that Configuration resolves, and the device folder is removed afterwards.
 */
using System;
using System.IO;
using CommonServiceLocator;
using Connect2.Util;
using Connect2.ViewModels;
using Xunit;

namespace Connect2.Tests
{
    /// <summary>
    /// Where received files land: names and device IDs come from the peer.
    /// </summary>
    public class AppUtilTests
    {
        [Fact]
        public void PhoneMediaLandsInItsKindFolderAndNeverOutsideIt()
        {
            // Creating the locator joins the model graph behind ServiceLocator.Current, which the
            // Configuration lookup on the next line needs.
            new ViewModelLocator();
            var config = ServiceLocator.Current.GetInstance<Configuration>();
            // A fresh ID per run keeps the folder this test creates and deletes apart from every
            // other folder.
            var deviceId = Guid.NewGuid().ToString("N");
            try
            {
                // A phone photo type the framework's table lacks still counts as a picture.
                var path = FileNamingHelper.RebuildAbsolutePathByMimeType("a.heic", "7", "Phone", deviceId, MimeTypeHelper.GetMimeType("a.heic"), ".tmp");
                Assert.Equal(Path.Combine(config.DefaultPicturesPath, deviceId, "a.heic.tmp"), path);

                // Each call sets one peer-given part to a parent-folder path (the name here, then
                // the device ID, then the RebuildAbsolutePath arguments), and each must throw
                // rather than resolve above the receive folder.
                Assert.Throws<UnauthorizedAccessException>(() => FileNamingHelper.RebuildAbsolutePathByMimeType("../../a.jpg", "7", "Phone", deviceId, "image/jpeg", ""));
                Assert.Throws<UnauthorizedAccessException>(() => FileNamingHelper.RebuildAbsolutePathByMimeType("a.jpg", "7", "Phone", "..", "image/jpeg", ""));
                Assert.Throws<UnauthorizedAccessException>(() => FileNamingHelper.RebuildAbsolutePath(true, "a.txt", "..", "..", ""));
            }
            finally
            {
                // The first call leaves this device folder behind, so it is deleted recursively
                // whether or not the assertions passed.
                Directory.Delete(Path.Combine(config.DefaultPicturesPath, deviceId), true);
            }
        }
    }
}
