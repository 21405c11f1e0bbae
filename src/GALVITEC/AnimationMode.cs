namespace GALVITEC
{
    /// <summary>
    /// How a status message is drawn: as it is, with a spinner after it, the spinner alone, with
    /// growing dots, or with a percentage.
    /// </summary>
    internal enum AnimationMode
    {
        Static,
        Spinner,
        SpinnerOnly,
        Dots,
        Percent
    }
}
