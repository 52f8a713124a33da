using UnityEngine;

// Bookmark icon of a scene card: filled when the scene is bookmarked.
public class BrandedBookmarkButton : MonoBehaviour
{
    [SerializeField] private GameObject bookmarkedIcon;
    [SerializeField] private GameObject notBookmarkedIcon;

    public void SetBookmarked()
    {
        bookmarkedIcon.SetActive(true);
        notBookmarkedIcon.SetActive(false);
    }

    public void RemoveBookmark()
    {
        bookmarkedIcon.SetActive(false);
        notBookmarkedIcon.SetActive(true);
    }
}
