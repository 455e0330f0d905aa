namespace UI.ObjectMarker
{
    public class ObjectMarkerViewer { }
    public class ObjectMarkerData { public enum EMarkerType { BlueCrew, RedCrew, GreenCrew, PinkCrew, PurpleCrew, YellowCrew, OrangeCrew, TealCrew, Observatory, Bed, MainCrewCapsule } }
}
