/*
 * Data contract types for the settings file and the per-monitor selection state. Validate checks
 * every choice against its allowed values, replaces null collections and bounds the exclusion
 * list; Run calls it before using ThemeKey or FixedKey. SeatState maps hashed monitor keys to the
 * last source and cached copy. IExtensibleDataObject carries unknown members through a read and
 * write.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;

namespace TorvaRix.DeskTop
{
    [DataContract]
    public sealed class Settings : IExtensibleDataObject
    {
        [DataMember] public bool PrimaryOnly = false;
        [DataMember] public int Version = 1;
        [DataMember] public string ImageRoot = "Images";
        [DataMember] public string Selection = "Random";
        [DataMember] public string Fallback = "AnyRandom";
        [DataMember] public string Position = "Fill";
        [DataMember] public string Theme = "Custom", Season = "Spring";
        [DataMember] public Dictionary<string, string> FixedImages = new Dictionary<string, string>();
        [DataMember] public List<string> ExcludedImages = new List<string>();
        public ExtensionDataObject ExtensionData { get; set; }
        /// <summary>
        /// DataContractSerializer runs no constructors or field initializers, so this restores
        /// defaults for members missing from the file; PrimaryOnly is not listed, but a bool
        /// already defaults to false.
        /// </summary>
        [OnDeserializing] private void Init(StreamingContext c) { Version = 1; ImageRoot = "Images"; Selection = "Random"; Fallback = "AnyRandom"; Position = "Fill"; Theme = "Custom"; Season = "Spring"; FixedImages = new Dictionary<string, string>(); ExcludedImages = new List<string>(); }
        public void Validate()
        {
            if (Version != 1) throw new InvalidDataException("지원하지 않는 설정 버전입니다. 원본은 변경하지 않습니다.");
            if (string.IsNullOrWhiteSpace(ImageRoot)) throw new InvalidDataException("이미지 폴더를 지정하세요.");
            // Contains compares exactly, so "random" in lowercase is rejected.
            if (!new[] { "Random", "Sequential", "Fixed" }.Contains(Selection) || !new[] { "Keep", "Default", "AnyRandom" }.Contains(Fallback) || !new[] { "Fill", "Fit", "Center", "Stretch" }.Contains(Position)) throw new InvalidDataException("설정 선택값을 확인하세요.");
            if (!new[] { "Custom", "Game", "Season" }.Contains(Theme) || !new[] { "Spring", "Summer", "Autumn", "Winter" }.Contains(Season)) throw new InvalidDataException("바탕화면 테마 선택값을 확인하세요.");
            if (FixedImages == null) FixedImages = new Dictionary<string, string>();
            if (ExcludedImages == null) ExcludedImages = new List<string>();
            // Null entries are rejected here because Run passes each one to Path.GetFullPath;
            // lists over 10000 entries are also rejected.
            if (ExcludedImages.Any(x => x == null)) throw new InvalidDataException("이미지 제외 항목이 null입니다. 원본을 확인하세요.");
            if (ExcludedImages.Count > 10000) throw new InvalidDataException("이미지 제외 목록이 너무 큽니다.");
            // Each value must be a bare file name with a supported extension, and each key one of
            // the forms FixedKey produces.
            foreach (var value in FixedImages) if (value.Value == null || !ValidFixedKey(value.Key) || Path.GetFileName(value.Value) != value.Value || !Images.Supported(value.Value)) throw new InvalidDataException("지정 이미지의 이름이나 해상도가 올바르지 않습니다.");
        }
        /// <summary>
        /// E.g. Theme "Season" with Season "Winter" gives "Season|Winter".
        /// </summary>
        public string ThemeKey { get { return Theme == "Custom" ? "Custom" : (Theme == "Game" ? "Game" : "Season|" + Season); } }
        /// <summary>
        /// E.g. "1920x1080" for Custom, "Game|1920x1080" for Game, "Season|Winter|1920x1080" for
        /// Season.
        /// </summary>
        public string FixedKey(string resolution) { return Theme == "Custom" ? resolution : ThemeKey + "|" + resolution; }
        private static bool ValidFixedKey(string key)
        {
            if (Images.ValidGroup(key)) return true;
            string[] p = (key ?? "").Split('|');
            return (p.Length == 2 && p[0] == "Game" && Images.ValidGroup(p[1])) || (p.Length == 3 && p[0] == "Season" && new[] { "Spring", "Summer", "Autumn", "Winter" }.Contains(p[1]) && Images.ValidGroup(p[2]));
        }
    }

    [DataContract]
    public sealed class LastChoice : IExtensibleDataObject
    {
        /// <summary>
        /// Source is the original image path and Cache the hashed copy that was applied.
        /// </summary>
        [DataMember] public string Source;
        [DataMember] public string Cache;
        public ExtensionDataObject ExtensionData { get; set; }
    }

    [DataContract]
    public sealed class SeatState : IExtensibleDataObject
    {
        public ExtensionDataObject ExtensionData { get; set; }
        [DataMember] public Dictionary<string, LastChoice> Monitors = new Dictionary<string, LastChoice>();
        [OnDeserializing] private void Init(StreamingContext context) { Monitors = new Dictionary<string, LastChoice>(); }
        /// <summary>
        /// Init covers an absent member; this covers an explicit null in the file.
        /// </summary>
        [OnDeserialized] private void Complete(StreamingContext context) { if (Monitors == null) Monitors = new Dictionary<string, LastChoice>(); }
    }
}
