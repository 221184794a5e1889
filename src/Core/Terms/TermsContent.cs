/*
 * Holds the terms text as a version number, two display strings and a fixed list of titled
 * sections, with no behavior of its own. TermsService compares the stored acceptance against
 * Version to decide whether the user must accept. After acceptance it uploads that version number,
 * so the text a user saw is tied to their stored acceptance only through Version.
 */
namespace MelbeNor.Core.Terms;

/// <summary>
/// Local snapshot of the desktop terms, shown to the user and escrowed on acceptance.
/// Version changes are legal events.
/// </summary>
internal static class TermsContent
{
    /// <summary>
    /// The user must accept when the stored accepted version, read with a default of 0, is below
    /// this value, so a first run compares 0 &lt; 1 and asks for acceptance. Recording acceptance
    /// stores 1, and the sync then uploads because the synced version, 0 by default, is below 1. If
    /// this becomes 2, a stored 1 &lt; 2 asks again, and the sync skips until the user accepts 2.
    /// The upload sends only this number and two fixed labels, so editing Body text without raising
    /// it leaves earlier acceptances recorded under the same number.
    /// </summary>
    public const int Version = 1;
    /// <summary>
    /// Plain display text rather than a date value, so nothing ties it to Version; it has to be
    /// updated by hand when the text changes.
    /// </summary>
    public const string Updated = "15 July 2026";
    /// <summary>
    /// A link string to the online copy of the terms; the sections below form the local copy that
    /// goes with Version.
    /// </summary>
    public const string OnlineUrl = "https://docs.caldafen.example/docs/legal/terms-and-conditions";

    /// <summary>
    /// Positional record with value equality: a heading and its paragraph text, both immutable once
    /// built.
    /// </summary>
    public sealed record Section(string Title, string Body);

    /// <summary>
    /// Built once when the type is first used and shared by every reader. The array order is the
    /// order the sections are listed in. The list is exposed only as a read-only interface. Titles
    /// appear in other bodies, such as a cross-reference to the changes section, so renaming a
    /// title can leave such a reference pointing at a heading that no longer exists.
    /// </summary>
    public static readonly IReadOnlyList<Section> Sections = new[]
    {
        new Section(
            "Acceptance of these terms",
            "Caldafen Desktop (the apps) is provided by ALVIVIO CORP. (\"Alvivio\"). By installing, launching, or using any of the apps, you agree to these Terms & Conditions and to the Caldafen Desktop Privacy Policy. If you use the apps on behalf of an organization, you confirm you are authorized to accept these terms for your use of the apps. If you do not agree, do not use the apps."),
        new Section(
            "Eligibility",
            "You may use the apps only if you are at least 18 years old and have been given access by an organization that operates a Caldafen/Odoo workspace. The apps are intended for workplace use, not for consumers."),
        new Section(
            "The service",
            "The apps are workplace time-tracking and productivity tools that work with the Caldafen ERP operated by your organization. They measure how working time is spent and attribute it to tasks and projects in your organization's workspace. Your data is stored on your organization's Caldafen server; accounts, availability, and permissions are controlled by that server and its administrators."),
        new Section(
            "Workplace monitoring — what the apps record",
            "When tracking is active, the apps record: the active application or browser tab (URL and title) and time spent; periodic screenshots of your screen (desktop apps) or active browser tab (extension) at an interval configured by your workspace administrator; and whether you are active or idle, so away-from-keyboard time is excluded. This information is sent to your organization's workspace as time-tracking evidence and is visible to your organization under its own policies. By accepting these terms you acknowledge this recording occurs while tracking is active."),
        new Section(
            "Optional media and recordings",
            "Microphone audio and webcam video are captured only when you explicitly enable those features for a recording (for example dictation or a walkthrough/SOP recording). Screen-guide (SOP) recordings capture the pages and actions you perform while a recording is running. You control OS-level permissions (screen recording, accessibility, microphone, camera) at any time in your system settings."),
        new Section(
            "AI assistant",
            "Content you submit to the AI assistant (messages, dictation, and attached context) is processed to generate replies and proposed actions. Your organization's server may transmit that content to third-party AI processing services engaged by your organization; such processing may occur outside the Caldafen server and is subject to those providers' terms. AI output can be inaccurate — review it before relying on it. Proposed changes are applied to your organization's data only after you confirm them, and always under your own user permissions."),
        new Section(
            "Your account, pairing and security",
            "The desktop app holds a revocable access key for your organization's workspace on your device; the apps never store your password. The Chrome extension does not hold workspace credentials — it pairs with the desktop app on the same machine, which brokers all workspace access. You are responsible for activity performed with your session and for keeping your device secure."),
        new Section(
            "Data, privacy and your rights",
            "Locally queued data (such as offline activity and screenshots awaiting sync) is held on your device only until it is synced to your organization's workspace. Server-side data is owned and controlled by your organization (the data controller) under its own retention and access policies. The Privacy Policy describes what is collected and how it is used. Because the apps are deployed by your organization, requests to access, correct, or delete your data should be directed to your organization's administrator. We keep a record of your acceptance of these terms — including the version, date, and network address — as proof of consent."),
        new Section(
            "Acceptable use",
            "Do not use the apps for unlawful purposes, do not use them to monitor a person who has not been informed as required by applicable law, do not submit content you are not authorized to share, and do not attempt to disrupt, probe, or reverse engineer the apps or the connected services."),
        new Section(
            "Software updates",
            "The desktop apps check for and install updates automatically so that security fixes and improvements reach you promptly; the extension is updated through the Chrome Web Store. Continued use of an updated version remains subject to these terms (see \"Changes to these terms\" for material changes)."),
        new Section(
            "Intellectual property",
            "The apps, the Caldafen and Caldafen Desktop names, and related branding are the property of ALVIVIO CORP. The apps are licensed to you for use with a Caldafen server, not sold (License FLP-V01, https://caldafen.example/license)."),
        new Section(
            "Disclaimer and liability",
            "The apps are provided \"as is\" and \"as available\" without warranties of any kind to the maximum extent permitted by law. To the extent permitted by law, ALVIVIO CORP. is not liable for indirect, incidental, or consequential damages arising from use of the apps; any liability is also subject to the agreement between ALVIVIO CORP. and your organization. Nothing in these terms limits liability that cannot lawfully be limited."),
        new Section(
            "Termination and suspension",
            "Your organization may suspend or end your access at any time. We may suspend or discontinue the apps, in whole or in part, where necessary. On termination, remove the apps from your device; server-side data remains subject to your organization's policies."),
        new Section(
            "Governing law and disputes",
            "These terms are governed by the laws of [governing jurisdiction], without regard to conflict-of-law rules, and the courts of [venue] have jurisdiction, except where mandatory local law provides otherwise."),
        new Section(
            "Changes to these terms",
            "We may update these terms. When they change materially, the apps present the new version for acceptance before further use. Continued use after accepting means the new terms apply."),
        new Section(
            "Contact",
            "ALVIVIO CORP. — caldafen.example. For questions about these terms, your data, or privacy, contact your Caldafen administrator or info@alviviocorp.example."),
    };
}
