/// <summary>
/// Marks a screen handled by NavigationController.
/// </summary>
public interface iGenericViewController {
}
