namespace Pnyx.Core.Media;

/// <summary>Kind of media a reference points to.</summary>
public enum MediaType { Unknown, Image, Video, Audio, File }
