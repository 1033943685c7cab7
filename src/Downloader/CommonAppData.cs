/*
 * Derives the game title, app id and source from the running executable's own file name, then uses
 * them to fill placeholders in URL templates. Initialize must succeed first. Otherwise AppId and
 * Source stay empty, ParseTemplateUrl substitutes empty strings, and ParseTemplateImageUrl returns
 * an empty result.
 */
using log4net;
using System;
using System.Reflection;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Downloader
{
    public static class CommonAppData
    {
        public static bool Initialize()
        {
            // Takes the entry assembly's file name without extension, such as "My_Game_42_web"
            // from My_Game_42_web.exe.
            string fileName = Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location);

            return ParseCommonAppData(fileName);
        }

        public static string AppId { get; set; } = string.Empty;
        public static string GameTitle { get; set; } = string.Empty;

        public static string Source { get; set; } = string.Empty;

        private static bool ParseCommonAppData(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                log.Error("'fileName' argument is null or empty");
                return false;
            }

            // A trailing parenthesised suffix is cut from the last '(' onward and the rest is
            // trimmed, so "My_Game_42_web (2)" becomes "My_Game_42_web".
            fileName = CleanFileNameFromDownloadingNumberEnding(fileName);

            log.Debug(string.Format("Parse filename: '{0}'.", fileName));
            string[] parameters = GetParametersFromFileName(fileName);

            // Only the first and last underscores split the name: none gives one part, exactly one
            // gives two, and two or more always give three.
            if (parameters.Length != 3)
            {
                log.Error(string.Format("Fail to parse filename template: '{0}'. Count of template parameters less than 3.", fileName));
                return false;
            }

            GameTitle = parameters[0];
            AppId = parameters[1];
            Source = parameters[2];

            log.Debug(string.Format("Common application parameters: GameTitle='{0}', AppId='{1}', Source='{2}'.", GameTitle, AppId, Source));
            return true;
        }

        private static string CleanFileNameFromDownloadingNumberEnding(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                return fileName;
            }

            if (fileName[fileName.Length - 1] == ')')
            {
                int lastOpenBraceCharIndex = fileName.LastIndexOf('(');

                if (lastOpenBraceCharIndex >= 0)
                {
                    return fileName.Remove(lastOpenBraceCharIndex, fileName.Length - lastOpenBraceCharIndex).Trim();
                }
            }
            return fileName;
        }

        private static string[] GetParametersFromFileName(string fileName)
        {
            var fnParametersSplitted = new StringBuilder(fileName);
            var parameterSplitter = '_';

            // With a single underscore the first and last indexes are the same, so only one '|' is
            // written and Split returns two parts.
            var firstSplitterPoint = fileName.IndexOf(parameterSplitter);
            var secondSplitterPoint = fileName.LastIndexOf(parameterSplitter);

            if (firstSplitterPoint < 0)
            {
                return new string[] { fileName };
            }

            // For "My_Game_42_web" the first and last underscores become '|', giving "My",
            // "Game_42" and "web"; inner underscores stay in the middle part.
            fnParametersSplitted[firstSplitterPoint] = '|';
            fnParametersSplitted[secondSplitterPoint] = '|';

            return fnParametersSplitted.ToString().Split(new char[] { '|' });
        }

        public static string ParseTemplateUrl(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                log.Error("'Url' is null.");
                return string.Empty;
            }

            // Both placeholders are matched regardless of case; with AppId "42" and Source "web",
            // "apps/{appid}?s={Source}" becomes "apps/42?s=web".
            return Regex.Replace(Regex.Replace(url, "{AppId}", AppId, RegexOptions.IgnoreCase), "{Source}", Source, RegexOptions.IgnoreCase);
        }

        public static string ParseTemplateImageUrl(string url, int width, int height)
        {
            if (string.IsNullOrEmpty(url))
            {
                log.Error("'url' is null.");
                return string.Empty;
            }

            // Unlike ParseTemplateUrl, an empty AppId yields an empty string rather than a partly
            // filled URL.
            if (string.IsNullOrEmpty(AppId))
            {
                log.Error("'AppId' is null.");
                return string.Empty;
            }

            // With AppId "42", width 200 and height 100, "img/{AppId}_{ImgWidth}x{ImgHeight}"
            // becomes "img/42_200x100".
            return Regex.Replace(
                        Regex.Replace(
                            Regex.Replace(url, "{AppId}", AppId, RegexOptions.IgnoreCase), "{ImgWidth}", width.ToString(), RegexOptions.IgnoreCase), "{ImgHeight}", height.ToString(), RegexOptions.IgnoreCase);
        }

        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
