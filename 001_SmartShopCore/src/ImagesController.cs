/*
 * Finds image files for families and items in the configured export image folders by matching file
 * names against a configured mask, and shrinks oversized images in place. Every lookup reads
 * folder paths and masks from eCommerce.Settings.Export, so those settings must be loaded first.
 * Item lookups build the item's file-name keys with GetItemIDFileKeys, filter the folder listing
 * by the mask, then sort the matches with CustomComparer. A missing item image folder, and an
 * unknown variants mask, are reported through ShopHelper.AddSyncLog under the current
 * SyncController.SyncGUID; the lookup then returns what it has, without throwing.
 */
using VelvaTo.Core.Extensions;
using VelvaTo.Core.Models;
using SmartShop.Core.ControllersNew;
using SmartShop.Core.HelpersNew;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;

namespace SmartShop.Core
{
    public class ImagesController
    {
        public bool HasPrimaryImages(Item item)
        {
            // The folder is checked here as well, so a missing folder returns false quietly,
            // without the sync log warning that the lookup would write.
            if (!Directory.Exists(eCommerce.Settings.Export.Item.ImagesFolderPath))
                return false;

            // Uses the configured primary mask; a single match is enough.
            return GetFileNamesFromPrimaryImageFileNameMask(item).Count > 0;
        }

        public bool HasVariantsImages(Item item)
        {
            // Same quiet false as HasPrimaryImages when the folder is missing.
            if (!Directory.Exists(eCommerce.Settings.Export.Item.ImagesFolderPath))
                return false;

            return GetFileNamesFromVariantsImageFileNameMask(item).Count > 0;
        }

        /// <summary>
        /// Returns the first file whose name matches the family mask, or null when nothing matches
        /// or the mask is neither recognised value. The listing is not sorted here, so with several
        /// matches the result follows Directory.GetFiles order. {FAMILYID} compares names without
        /// extension to FamilyID, while {FAMILYPICTURENAME} compares the full name, extension
        /// included, to FamilyPicturePath; both comparisons are ordinal and case-sensitive.
        /// </summary>
        public string GetFileNamesFromFamilyImageFileNameMask(Family family)
        {
            List<string> imageFileNames = new List<string>();

            // The mask must be set; it is uppercased, so its case in settings does not matter.
            switch (eCommerce.Settings.Export.Family.ImageFileNameMask.ToUpper())
            {
                case "{FAMILYID}":
                    imageFileNames = Directory.GetFiles(eCommerce.Settings.Export.Family.ImagesFolderPath)
                                              .Where(x => Path.GetFileNameWithoutExtension(x).Equals(family.FamilyID.ToString()))
                                              .ToList();
                    break;

                case "{FAMILYPICTURENAME}":
                    imageFileNames = Directory.GetFiles(eCommerce.Settings.Export.Family.ImagesFolderPath)
                                              .Where(x => Path.GetFileName(x).Equals(family.FamilyPicturePath))
                                              .ToList();
                    break;
            }

            return imageFileNames.FirstOrDefault();
        }

        /// <summary>
        /// Overload that uses the configured primary mask.
        /// </summary>
        public List<string> GetFileNamesFromPrimaryImageFileNameMask(Item item)
        {
            return GetFileNamesFromPrimaryImageFileNameMask(item, eCommerce.Settings.Export.Item.PrimaryImageFileNameMask);
        }

        /// <summary>
        /// Returns matching paths sorted by CustomComparer. Returns an empty list, after writing a
        /// sync log warning, when the folder is missing; an unknown or null mask also gives an
        /// empty list, without a warning. The mask is one of the item masks (primary or other).
        /// </summary>
        public List<string> GetFileNamesFromPrimaryImageFileNameMask(Item item, string mask)
        {
            List<string> imageFileNames = new List<string>();

            // The keys are the escaped ItemID, when it differs, plus the raw ItemID, so a file
            // named with either form matches.
            List<string> itemIDKeys = GetItemIDFileKeys(item);

            if (!Directory.Exists(eCommerce.Settings.Export.Item.ImagesFolderPath))
            {
                ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel { Key1 = "SHOP", Key2 = SyncController.SyncGUID.ToString(), Entity = "Item", EntityID = item.ItemID.ToString(), Value = string.Format("Warning on GetFileNamesFromPrimaryImageFileNameMask. Images folder path {0} does not exist", eCommerce.Settings.Export.Item.ImagesFolderPath) });
                return imageFileNames;
            }

            // Worked example for ItemID A1 with files A1.jpg, A1_1.jpg, A1_1_0.jpg and A10.jpg:
            // {ITEMID} gives A1.jpg; {ITEMID}* gives all four, since A10 also starts with A1 and
            // this prefix test ignores case; {ITEMID}_{POSITION} gives A1_1 and A1_1_0;
            // {ITEMID}_{POSITION}_0 gives only A1_1_0. Comparisons other than {ITEMID}* are
            // case-sensitive.
            switch (mask?.ToUpper())
            {
                case "{ITEMID}":
                    imageFileNames = Directory.GetFiles(eCommerce.Settings.Export.Item.ImagesFolderPath)
                                              .Where(x => itemIDKeys.Any(id => Path.GetFileNameWithoutExtension(x).Equals(id)))
                                              .ToList();
                    break;
                // The trailing asterisk turns this mask into a prefix match.
                case "{ITEMID}*":
                    imageFileNames = Directory.GetFiles(eCommerce.Settings.Export.Item.ImagesFolderPath)
                                              .Where(x => itemIDKeys.Any(id => Path.GetFileNameWithoutExtension(x).StartsWith(id, StringComparison.OrdinalIgnoreCase)))
                                              .ToList();
                    break;
                case "{ITEMID}_{POSITION}":
                    imageFileNames = Directory.GetFiles(eCommerce.Settings.Export.Item.ImagesFolderPath)
                                              .Where(x => itemIDKeys.Any(id => Path.GetFileNameWithoutExtension(x).StartsWith(id + "_")))
                                              .ToList();
                    break;
                case "{ITEMID}_{POSITION}_0":
                    imageFileNames = Directory.GetFiles(eCommerce.Settings.Export.Item.ImagesFolderPath)
                                              .Where(x => itemIDKeys.Any(id => Path.GetFileNameWithoutExtension(x).StartsWith(id + "_") &&
                                                                               Path.GetFileNameWithoutExtension(x).EndsWith("_0")))
                                              .ToList();
                    break;
                // Picture-name masks ignore the ID keys and compare against ItemPictureName with
                // its extension stripped, so a stored name shoe.png matches a file shoe.jpg.
                case "{ITEMPICTURENAME}":
                    imageFileNames = Directory.GetFiles(eCommerce.Settings.Export.Item.ImagesFolderPath)
                                              .Where(x => Path.GetFileNameWithoutExtension(x).Equals(Path.GetFileNameWithoutExtension(item.ItemPictureName)))
                                              .ToList();
                    break;
                case "{ITEMPICTURENAME}_{POSITION}":
                    imageFileNames = Directory.GetFiles(eCommerce.Settings.Export.Item.ImagesFolderPath)
                                              .Where(x => Path.GetFileNameWithoutExtension(x).StartsWith(Path.GetFileNameWithoutExtension(item.ItemPictureName) + "_"))
                                              .ToList();
                    break;
                case "{ITEMPICTURENAME}_{POSITION}_0":
                    imageFileNames = Directory.GetFiles(eCommerce.Settings.Export.Item.ImagesFolderPath)
                                             .Where(x => Path.GetFileNameWithoutExtension(x).StartsWith(Path.GetFileNameWithoutExtension(item.ItemPictureName) + "_") &&
                                                         Path.GetFileNameWithoutExtension(x).EndsWith("_0"))
                                             .ToList();
                    break;
            }

            // The filtered list is reordered with CustomComparer through an array copy;
            // Directory.GetFiles returns files in no guaranteed order.
            var tmp = imageFileNames.ToArray();
            Array.Sort(tmp, new CustomComparer());
            imageFileNames = tmp.ToList();

            return imageFileNames;
        }

        /// <summary>
        /// Collects image files for every colour of the item under the configured variants mask,
        /// scanning the folder once per colour and appending all matches; an item with no colours
        /// gives an empty list. Unlike the primary lookup, an unrecognised or null mask writes a
        /// sync log warning.
        /// </summary>
        public List<string> GetFileNamesFromVariantsImageFileNameMask(Item item)
        {
            List<string> imageFileNames = new List<string>();

            List<string> itemIDKeys = GetItemIDFileKeys(item);

            // Uppercased once here; a null mask stays null, matches no case and falls to the
            // default branch.
            string mask = eCommerce.Settings.Export.Item.VariantsImageFileNameMask?.ToUpper();

            if (!Directory.Exists(eCommerce.Settings.Export.Item.ImagesFolderPath))
            {
                ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel { Key1 = "SHOP", Key2 = SyncController.SyncGUID.ToString(), Entity = "Item", EntityID = item.ItemID.ToString(), Value = string.Format("Warning on GetFileNamesFromVariantsImageFileNameMask. Images folder path {0} does not exist", eCommerce.Settings.Export.Item.ImagesFolderPath) });
                return imageFileNames;
            }

            switch (mask)
            {
                // Example for ItemID A1 and ColorID 5: {ITEMID}_{COLORID} matches A1_5,
                // {ITEMID}_{COLORID}_{POSITION} matches A1_5_2, and {ITEMID}_{POSITION}_{COLORID}
                // matches A1_2_5.
                case "{ITEMID}_{COLORID}":
                    foreach (ItemColor color in item.ItemColors)
                    {
                        imageFileNames.AddRange(Directory.GetFiles(eCommerce.Settings.Export.Item.ImagesFolderPath)
                                                                    .Where(x => itemIDKeys.Any(id => Path.GetFileNameWithoutExtension(x).Equals($"{id}_{color.ColorID}")))
                                                                    .ToList());
                    }
                    break;
                case "{ITEMID}_{COLORID}_{POSITION}":
                    foreach (ItemColor color in item.ItemColors)
                    {
                        imageFileNames.AddRange(Directory.GetFiles(eCommerce.Settings.Export.Item.ImagesFolderPath)
                                                                    .Where(x => itemIDKeys.Any(id => Path.GetFileNameWithoutExtension(x).StartsWith($"{id}_{color.ColorID}_")))
                                                                    .ToList());
                    }
                    break;
                case "{ITEMID}_{POSITION}_{COLORID}":
                    foreach (ItemColor color in item.ItemColors)
                    {
                        imageFileNames.AddRange(Directory.GetFiles(eCommerce.Settings.Export.Item.ImagesFolderPath)
                                                                    .Where(x => itemIDKeys.Any(id => Path.GetFileNameWithoutExtension(x).StartsWith(id + "_") &&
                                                                                                     Path.GetFileNameWithoutExtension(x).EndsWith($"_{color.ColorID}")))
                                                                    .ToList());
                    }
                    break;

                // Picture-name variant masks use ItemPictureName as stored, extension included,
                // whereas the primary lookup strips the extension.
                case "{ITEMPICTURENAME}_{COLORID}":
                    foreach (ItemColor color in item.ItemColors)
                    {
                        imageFileNames.AddRange(Directory.GetFiles(eCommerce.Settings.Export.Item.ImagesFolderPath)
                                                             .Where(x => Path.GetFileNameWithoutExtension(x).Equals($"{item.ItemPictureName}_{color.ColorID}"))
                                                             .ToList());
                    }
                    break;
                case "{ITEMPICTURENAME}_{COLORID}_{POSITION}":
                    foreach (ItemColor color in item.ItemColors)
                    {
                        imageFileNames.AddRange(Directory.GetFiles(eCommerce.Settings.Export.Item.ImagesFolderPath)
                                                             .Where(x => Path.GetFileNameWithoutExtension(x).StartsWith($"{item.ItemPictureName}_{color.ColorID}_"))
                                                             .ToList());
                    }
                    break;
                case "{ITEMPICTURENAME}_{POSITION}_{COLORID}":
                    foreach (ItemColor color in item.ItemColors)
                    {
                        imageFileNames.AddRange(Directory.GetFiles(eCommerce.Settings.Export.Item.ImagesFolderPath)
                                                             .Where(x => Path.GetFileNameWithoutExtension(x).StartsWith(item.ItemPictureName + "_") &&
                                                                         Path.GetFileNameWithoutExtension(x).EndsWith($"_{color.ColorID}"))
                                                             .ToList());
                    }
                    break;

                // Logs the uppercased mask, where a null mask prints as empty text, and then
                // returns the empty list after the sort.
                default:
                    ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel { Key1 = "SHOP", Key2 = SyncController.SyncGUID.ToString(), Entity = "Item", EntityID = item.ItemID.ToString(), Value = string.Format("Warning on GetFileNamesFromVariantsImageFileNameMask. Mask {0} not found", mask) });
                    break;
            }

            var tmp = imageFileNames.ToArray();
            Array.Sort(tmp, new CustomComparer());
            imageFileNames = tmp.ToList();

            return imageFileNames;
        }

        /// <summary>
        /// Uses the same matching as the all-colours overload, but for one given colour, so the
        /// folder is scanned only once.
        /// </summary>
        public List<string> GetFileNamesFromVariantsImageFileNameMask(Item item, int colorID)
        {
            List<string> imageFileNames = new List<string>();

            List<string> itemIDKeys = GetItemIDFileKeys(item);

            string mask = eCommerce.Settings.Export.Item.VariantsImageFileNameMask?.ToUpper();

            if (!Directory.Exists(eCommerce.Settings.Export.Item.ImagesFolderPath))
            {
                ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel { Key1 = "SHOP", Key2 = SyncController.SyncGUID.ToString(), Entity = "Item", EntityID = item.ItemID.ToString(), Value = string.Format("Warning on GetFileNamesFromVariantsImageFileNameMask. Images folder path {0} does not exist", eCommerce.Settings.Export.Item.ImagesFolderPath) });
                return imageFileNames;
            }

            switch (mask)
            {
                case "{ITEMID}_{COLORID}":
                    imageFileNames.AddRange(Directory.GetFiles(eCommerce.Settings.Export.Item.ImagesFolderPath)
                                                                .Where(x => itemIDKeys.Any(id => Path.GetFileNameWithoutExtension(x).Equals($"{id}_{colorID}")))
                                                                .ToList());
                    break;
                case "{ITEMID}_{COLORID}_{POSITION}":
                    imageFileNames.AddRange(Directory.GetFiles(eCommerce.Settings.Export.Item.ImagesFolderPath)
                                                                .Where(x => itemIDKeys.Any(id => Path.GetFileNameWithoutExtension(x).StartsWith($"{id}_{colorID}_")))
                                                                .ToList());
                    break;
                case "{ITEMID}_{POSITION}_{COLORID}":
                    imageFileNames.AddRange(Directory.GetFiles(eCommerce.Settings.Export.Item.ImagesFolderPath)
                                                                .Where(x => itemIDKeys.Any(id => Path.GetFileNameWithoutExtension(x).StartsWith(id + "_") &&
                                                                                                 Path.GetFileNameWithoutExtension(x).EndsWith($"_{colorID}")))
                                                                .ToList());
                    break;

                case "{ITEMPICTURENAME}_{COLORID}":
                    imageFileNames.AddRange(Directory.GetFiles(eCommerce.Settings.Export.Item.ImagesFolderPath)
                                                         .Where(x => Path.GetFileNameWithoutExtension(x).Equals($"{item.ItemPictureName}_{colorID}"))
                                                         .ToList());
                    break;
                case "{ITEMPICTURENAME}_{COLORID}_{POSITION}":
                    imageFileNames.AddRange(Directory.GetFiles(eCommerce.Settings.Export.Item.ImagesFolderPath)
                                                         .Where(x => Path.GetFileNameWithoutExtension(x).StartsWith($"{item.ItemPictureName}_{colorID}_"))
                                                         .ToList());
                    break;
                case "{ITEMPICTURENAME}_{POSITION}_{COLORID}":
                    imageFileNames.AddRange(Directory.GetFiles(eCommerce.Settings.Export.Item.ImagesFolderPath)
                                                         .Where(x => Path.GetFileNameWithoutExtension(x).StartsWith(item.ItemPictureName + "_") &&
                                                                     Path.GetFileNameWithoutExtension(x).EndsWith($"_{colorID}"))
                                                         .ToList());
                    break;

                // Accepted only in this overload: the colour is ignored and every positioned image
                // of the item is returned.
                case "{ITEMID}_{POSITION}":
                    imageFileNames.AddRange(Directory.GetFiles(eCommerce.Settings.Export.Item.ImagesFolderPath)
                                                                .Where(x => itemIDKeys.Any(id => Path.GetFileNameWithoutExtension(x).StartsWith(id + "_")))
                                                                .ToList());
                    break;
                default:
                    ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel { Key1 = "SHOP", Key2 = SyncController.SyncGUID.ToString(), Entity = "Item", EntityID = item.ItemID.ToString(), Value = string.Format("Warning on GetFileNamesFromVariantsImageFileNameMask. Mask {0} not found", mask) });
                    break;
            }

            var tmp = imageFileNames.ToArray();
            Array.Sort(tmp, new CustomComparer());
            imageFileNames = tmp.ToList();

            return imageFileNames;
        }

        /// <summary>
        /// Characters replaced in ItemID when the escaped key is built; the same set also rejects a
        /// replacement that is itself one of them.
        /// </summary>
        private static readonly char[] InvalidFileNameChars = { '\\', '/', ':', '*', '?', '"', '<', '>', '|' };

        /// <summary>
        /// Builds the file-name keys tried for an item. When ImageFileNameInvalidCharReplacement is
        /// one allowed character, each listed character in ItemID is replaced by it and trailing
        /// spaces and dots are trimmed; that escaped key is added only if it differs, and the raw
        /// ItemID is always added last. Example: ItemID A/B. with replacement - becomes A-B. and
        /// then A-B, so the keys are A-B and A/B.
        /// </summary>
        private List<string> GetItemIDFileKeys(Item item)
        {
            List<string> keys = new List<string>();

            string invalidCharReplacement = eCommerce.Settings.Export.Item.ImageFileNameInvalidCharReplacement;
            // An empty or missing replacement means no escaping, and only the raw ItemID is used.
            if (!string.IsNullOrEmpty(invalidCharReplacement))
            {
                // the replacement string must be 1 and only 1 valid file name char.
                if (invalidCharReplacement.Length != 1 || invalidCharReplacement.IndexOfAny(InvalidFileNameChars) >= 0)
                    eCommerce.SmartApp.Logger.Info("ImageFileNameInvalidCharReplacement '" + invalidCharReplacement + "' must be a single valid file name char. Ignored.");
                else
                {
                    // Keys are assigned with replaced invalid file name chars.
                    var escapedKey = string.Join(invalidCharReplacement, item.ItemID.Split(InvalidFileNameChars)).TrimEnd(' ', '.');
                    // Skipping an identical key keeps out a duplicate when ItemID has nothing to
                    // replace.
                    if (escapedKey != item.ItemID)
                    {
                        eCommerce.SmartApp.Logger.Debug("Image file name for ItemID " + item.ItemID + ": " + escapedKey);
                        keys.Add(escapedKey);
                    }
                }
            }
            keys.Add(item.ItemID);
            return keys;
        }

        /// <summary>
        /// Shrinks an image so its longer side is 3000 pixels, keeping the aspect ratio and the
        /// original format, and replaces the file in place through a .temp copy. Images that fit
        /// within 3000 by 3000 are left untouched. Any exception is caught and ignored, so callers
        /// get no signal of failure.
        /// </summary>
        public void Resize(string fullPath)
        {
            try
            {
                using (Image image = Image.FromFile(fullPath))
                {
                    if (image.Width <= 3000 && image.Height <= 3000) return;

                    string fileName = Path.GetFileName(fullPath);
                    string directory = Path.GetDirectoryName(fullPath);

                    //maxWidthOrHeight
                    Double iWi = 3000;
                    Double iRP = 0;

                    // The scale percentage comes from the longer side. Example: 6000 by 4000 gives
                    // 3000*100/6000 = 50, so the copy is 3000 by 2000; 2000 by 4000 gives 75, so
                    // the copy is 1500 by 3000.
                    if (image.Width >= image.Height)
                        iRP = (iWi * 100) / image.Width;
                    else
                        iRP = (iWi * 100) / image.Height;

                    string newFilePath = directory + "/" + fileName + ".temp";
                    // Target sizes are rounded to the nearest pixel.
                    using (Bitmap resized = ResizeImage(image, int.Parse(Math.Round(((decimal)((iRP / 100) * image.Width))).ToString()), int.Parse(Math.Round(((decimal)((iRP / 100) * image.Height))).ToString())))
                        resized.Save(newFilePath, image.RawFormat);
                    // The source is disposed before the delete, because Image.FromFile keeps the
                    // file locked while the image is open.
                    image.Dispose();

                    // The original is removed only when the resized copy was written; the copy
                    // then takes its name.
                    if (File.Exists(newFilePath))
                    {
                        File.Delete(fullPath);
                    }

                    File.Move(Path.Combine(directory, fileName + ".temp"), Path.Combine(directory, fileName));
                }
            }

            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Draws the whole source into a new bitmap of the given size with high-quality bicubic
        /// settings and copies the source DPI; the caller owns the returned bitmap and must dispose
        /// it.
        /// </summary>
        private Bitmap ResizeImage(Image image, int width, int height)
        {
            var destRect = new Rectangle(0, 0, width, height);
            var destImage = new Bitmap(width, height);

            destImage.SetResolution(image.HorizontalResolution, image.VerticalResolution);

            using (var graphics = Graphics.FromImage(destImage))
            {
                graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;

                using (var wrapMode = new System.Drawing.Imaging.ImageAttributes())
                {
                    // TileFlipXY mirrors pixels past the edges during sampling, which keeps the
                    // bicubic filter from blending a faint border into the image edges.
                    wrapMode.SetWrapMode(System.Drawing.Drawing2D.WrapMode.TileFlipXY);
                    graphics.DrawImage(image, destRect, 0, 0, image.Width, image.Height, GraphicsUnit.Pixel, wrapMode);
                }
            }
            
            return destImage;
        }
    }
}
