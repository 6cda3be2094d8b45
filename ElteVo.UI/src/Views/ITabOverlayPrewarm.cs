namespace ElteVo.UI.Views;

/// <summary>
/// A tab whose overlays (popups, flyouts) can be built in advance. The shell calls Begin before
/// it lays the tab out behind the sign-in layer and End right after, so the first real open is
/// not the one that pays for building them.
/// </summary>
public interface ITabOverlayPrewarm
{
    void PrewarmOverlaysBegin();

    void PrewarmOverlaysEnd();
}
