/// <summary>
/// Implementers receive a ModelHeader plus x and y coordinates through Place.
/// </summary>
public unsafe interface IPlacer
{
    void Place(ModelHeader header, float x, float y);
}
