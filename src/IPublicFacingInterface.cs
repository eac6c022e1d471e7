/// <summary>
/// GameManager'ın dışa açık yüzü; şu an üyesi yok.
/// </summary>
public interface IPublicFacingInterface
{
}
