using UnityEngine;

public partial class DesktopSetupFlowController : MonoBehaviour
{
    // The guide's pages; videos load from Resources/MobileAssemblyGuideVideos/<videoResource>.
    // The last page is the recommendations page (its copy comes from the assemblyRecommendations* settings).
    private static readonly DesktopAssemblyGuideSlide[] DesktopAssemblyGuideSlides = new DesktopAssemblyGuideSlide[]
    {
        new DesktopAssemblyGuideSlide(AssemblyGuidePrimaryTitle, "Desktop Stand Assembly", "Let’s get your Quarira set up. First we’ll assemble the Desktop Stand, included in your Quarira order.", "stand"),
        new DesktopAssemblyGuideSlide(AssemblyGuidePrimaryTitle, "Desktop Stand Assembly", "<b>Step 1.</b> Open the Stand Legs to your preference.", "legs"),
        new DesktopAssemblyGuideSlide(AssemblyGuidePrimaryTitle, "Desktop Stand Assembly", "<b>Step 2.</b> The arms will adjust freely until fastened.", "arms"),
        new DesktopAssemblyGuideSlide(AssemblyGuidePrimaryTitle, "Desktop Stand Assembly", "<b>Step 3.</b> Fasten the arms by turning the knobs clockwise.", "knobs"),
        new DesktopAssemblyGuideSlide(AssemblyGuidePrimaryTitle, "Desktop Stand Assembly", "<b>Step 4.</b> Make any necessary final adjustments.", "adjustments"),
        new DesktopAssemblyGuideSlide(AssemblyGuidePrimaryTitle, "Quarira Set Up", "Finally, let’s prepare your Quarira for connection and use! You will need:\n1. Quarira\n2. Cassette", "device"),
        new DesktopAssemblyGuideSlide(AssemblyGuidePrimaryTitle, "Quarira Set Up", "<b>Step 1.</b> Open the drawer by sliding the top away from the Power Button. This is where your Cassette will be inserted and removed.", "open_close_drawer"),
        new DesktopAssemblyGuideSlide(AssemblyGuidePrimaryTitle, "Quarira Set Up", "<b>Step 2.</b> Remove your Cassette from its sealed package and peel off the attached sticker. Scent will not release from your device without doing this.", "sticker"),
        new DesktopAssemblyGuideSlide(AssemblyGuidePrimaryTitle, "Quarira Set Up", "<b>Step 3.</b> Note the prongs on the Cassette. These should be placed into your Quarira's insertion slots.", "sticker_prongs"),
        new DesktopAssemblyGuideSlide(AssemblyGuidePrimaryTitle, "Quarira Set Up", "<b>Step 4.</b> Once inserted, gently push down until the Cassette is laid flat.", "insert_push_down"),
        new DesktopAssemblyGuideSlide(AssemblyGuidePrimaryTitle, "Quarira Set Up", "<b>Step 5.</b> Close the drawer by rotating it upwards and sliding it back into place.", "insert_close_drawer"),
        new DesktopAssemblyGuideSlide(AssemblyGuidePrimaryTitle, "Quarira Set Up", "<b>Step 6.</b> Let’s check out the back side of your Quarira. There is a Power Button and a USB-C port for wired connection and charging. Power your Quarira On/Off by pressing and holding the Power Button for 2 seconds.\n\n<b>Tip:</b> The Quarira holds 2 hours of wireless game play per full charge.", "power_on"),
        new DesktopAssemblyGuideSlide(AssemblyGuidePrimaryTitle, "Quarira Set Up", "<b>Step 7.</b> Place your Quarira on the Stand’s magnetic mount. Adjust the device angle for your set up and height.", "stand_adjustment"),
        new DesktopAssemblyGuideSlide(AssemblyGuidePrimaryTitle, "Quarira Set Up", "<b>Step 8.</b> Your Quarira should be about 9-12 inches away, pointing towards your nose for the best scent experience.", "distance"),
        new DesktopAssemblyGuideSlide("Whew!", "You got everything assembled, but before you go...", string.Empty, null)
    };
}
