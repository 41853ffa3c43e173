// Stand-in for LiveKit's SDK (LiveKit.Proto): the enums of its protocol that Pnyx uses.
namespace LiveKit.Proto;

public enum VideoBufferType
{
    Rgba = 0,
    Rgb24 = 1,
}

public enum VideoRotation
{
    _0 = 0,
    _90 = 90,
    _180 = 180,
    _270 = 270,
}

public enum TrackKind
{
    KindUnknown = 0,
    KindAudio = 1,
    KindVideo = 2,
}

public enum TrackSource
{
    SourceUnknown = 0,
    SourceCamera = 1,
    SourceMicrophone = 2,
    SourceScreenshare = 3,
}
