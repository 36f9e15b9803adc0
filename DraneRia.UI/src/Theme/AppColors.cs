/*
 * Defines the app's named color palette as static read-only System.Drawing.Color values, each
 * parsed from a hex string by ColorTranslator.FromHtml when the class is first touched. Base
 * scales come first (brand, neutrals, text ink), then tokens for each screen area, then aliases
 * that copy earlier fields. C# runs static field initializers in textual order, so an alias must
 * stay below the field it copies. Several tokens repeat another token's hex as their own literal
 * instead of aliasing it, so editing one does not change the other.
 */
using System.Drawing;

namespace DraneRia.UI.Theme;

public static class AppColors
{
    // === Brand scale ===
    public static readonly Color Midnight = ColorTranslator.FromHtml("#0B1626");
    /// <summary>
    /// IconAccent, PrimaryAccent and WizardCardSelectedBorder alias Teal, and FocusRing draws its
    /// 2px focused ring with it. Color is a struct, so each alias copies the value once at class
    /// initialization; every field is readonly, so after that the copies cannot drift apart.
    /// </summary>
    public static readonly Color Teal = ColorTranslator.FromHtml("#127A84");
    public static readonly Color TealDark = ColorTranslator.FromHtml("#0E5F67");
    public static readonly Color TealPressed = ColorTranslator.FromHtml("#0B4D54");
    /// <summary>
    /// ActiveSidebarItemBackground aliases TealTint. StatusRunningBackground repeats the same hex
    /// as a separate literal, so editing this field leaves the running badge unchanged.
    /// </summary>
    public static readonly Color TealTint = ColorTranslator.FromHtml("#E8F4F5");
    public static readonly Color TealLightOnDark = ColorTranslator.FromHtml("#3EC6CF");
    /// <summary>
    /// StatusSuccessText uses the same hex as its own literal, so changing the upgrade green does
    /// not change success text.
    /// </summary>
    public static readonly Color UpgradeGreen = ColorTranslator.FromHtml("#0A7C3F");
    public static readonly Color UpgradeGreenHover = ColorTranslator.FromHtml("#096936");
    public static readonly Color UpgradeGreenPressed = ColorTranslator.FromHtml("#07562C");

    // === Neutrals & surfaces ===
    public static readonly Color Workspace = ColorTranslator.FromHtml("#F7F8F9");
    /// <summary>
    /// SidebarBackground aliases Surface, while StatusRunningFillText repeats the same white
    /// independently.
    /// </summary>
    public static readonly Color Surface = ColorTranslator.FromHtml("#FFFFFF");
    /// <summary>
    /// FocusRing outlines a disabled TextBox or ComboBox in this color. BorderDivider aliases it,
    /// and WizardFooterTopBorder repeats its hex as a separate literal.
    /// </summary>
    public static readonly Color Border = ColorTranslator.FromHtml("#E6E9EC");
    /// <summary>
    /// FocusRing's 1px resting outline for enabled inputs. While the control or a child holds
    /// focus, it is replaced by Teal at 2px.
    /// </summary>
    public static readonly Color BorderInput = ColorTranslator.FromHtml("#D5DBE1");
    public static readonly Color RowRule = ColorTranslator.FromHtml("#F1F3F5");
    public static readonly Color RowHover = ColorTranslator.FromHtml("#F2F8F9");
    public static readonly Color NavHover = ColorTranslator.FromHtml("#EEF1F3");

    // === Text (warm graphite, never pure black) ===
    public static readonly Color Ink = ColorTranslator.FromHtml("#0F2437");
    /// <summary>
    /// BodyText aliases this token for general prose.
    /// </summary>
    public static readonly Color Ink70 = ColorTranslator.FromHtml("#38424E");
    /// <summary>
    /// MutedText aliases this token. SidebarPillText and StatusInactiveText carry the same hex as
    /// their own literals, so they do not follow edits here.
    /// </summary>
    public static readonly Color Ink50 = ColorTranslator.FromHtml("#6B7580");
    public static readonly Color Ink35 = ColorTranslator.FromHtml("#8B95A1");

    // === Brand header / login panel ===
    public static readonly Color HeaderRailLabel = ColorTranslator.FromHtml("#8397AB");
    public static readonly Color HeaderDivider = ColorTranslator.FromHtml("#29394D");
    public static readonly Color HeaderTaglineSub = ColorTranslator.FromHtml("#7F93A8");
    public static readonly Color LogoutButtonBorder = ColorTranslator.FromHtml("#3A4A5E");
    public static readonly Color LogoutButtonText = ColorTranslator.FromHtml("#C7D2DE");
    /// <summary>
    /// Copies TealLightOnDark. This only works because that field is declared earlier: static
    /// initializers run top to bottom, so moving this line above it would leave it holding the
    /// default empty Color.
    /// </summary>
    public static readonly Color LogoutButtonHoverBorder = TealLightOnDark;
    public static readonly Color LogoutButtonHoverFill = ColorTranslator.FromHtml("#112B3A");
    public static readonly Color LogoutButtonPressedFill = ColorTranslator.FromHtml("#153A49");

    // === Title bar chrome ===
    public static readonly Color TitleBarBackground = ColorTranslator.FromHtml("#F5F6F7");
    public static readonly Color TitleBarBorder = ColorTranslator.FromHtml("#E3E7EB");
    public static readonly Color TitleBarText = ColorTranslator.FromHtml("#4A545E");
    public static readonly Color SecondaryButtonBorder = ColorTranslator.FromHtml("#CFD6DD");

    // === Footer ===
    public static readonly Color FooterSeparator = ColorTranslator.FromHtml("#C8CFD6");
    public static readonly Color FooterTopBorder = ColorTranslator.FromHtml("#E0E4E8");

    // === Jobs: workspace chrome ===
    public static readonly Color WorkspaceLabel = ColorTranslator.FromHtml("#98A2AD");
    public static readonly Color NoticeBarBorder = ColorTranslator.FromHtml("#CFE3E5");
    public static readonly Color NoticeBarText = ColorTranslator.FromHtml("#0F4D53");

    // === Jobs: sidebar ===
    public static readonly Color SidebarIconInactive = ColorTranslator.FromHtml("#5B6570");
    public static readonly Color SidebarPillFill = ColorTranslator.FromHtml("#EEF1F3");
    public static readonly Color SidebarPillText = ColorTranslator.FromHtml("#6B7580");
    public static readonly Color SidebarPillActiveFill = ColorTranslator.FromHtml("#DCECEE");
    /// <summary>
    /// Same hex as StatusRunningText and LoginEyeHover. Each is a separate literal, so the three
    /// must be edited together to stay matched.
    /// </summary>
    public static readonly Color SidebarPillActiveText = ColorTranslator.FromHtml("#0F6A73");

    // === Jobs: state indicator dots ===
    public static readonly Color StateDotInactive = ColorTranslator.FromHtml("#C2C9D0");

    // === Jobs: secondary-button hover + row-action hairline + bulk + delete ===
    public static readonly Color SegmentedControlTrack = ColorTranslator.FromHtml("#F2F4F6");
    public static readonly Color SegmentedControlHover = ColorTranslator.FromHtml("#E8EBEE");
    public static readonly Color RowActionButtonBorder = ColorTranslator.FromHtml("#DFE4E9");
    public static readonly Color BulkBarFill = ColorTranslator.FromHtml("#EEF6F7");
    public static readonly Color BulkButtonBorder = ColorTranslator.FromHtml("#B9D5D8");
    public static readonly Color DeleteButtonBorder = ColorTranslator.FromHtml("#E8BDB9");

    // === Login / split brand panel ===
    public static readonly Color LoginBrandStatementText = ColorTranslator.FromHtml("#C7D2DE");
    /// <summary>
    /// Same hex as LogoutButtonText and WizardRailStepName, all kept as independent literals.
    /// </summary>
    public static readonly Color LoginBrandCapabilityText = ColorTranslator.FromHtml("#9FB0C2");
    public static readonly Color LoginBrandFooterRule = ColorTranslator.FromHtml("#1D2B3D");
    public static readonly Color LoginBrandFooterLabel = ColorTranslator.FromHtml("#6D8098");
    public static readonly Color LoginBrandFooterValue = ColorTranslator.FromHtml("#E4EAF1");

    // === Login / sign-in form ===
    public static readonly Color LoginFieldLabel = ColorTranslator.FromHtml("#5B6570");
    public static readonly Color LoginInputGlyph = ColorTranslator.FromHtml("#98A2AD");
    public static readonly Color LoginEyeHover = ColorTranslator.FromHtml("#0F6A73");
    public static readonly Color LoginErrorBorder = ColorTranslator.FromHtml("#F2C9C5");
    public static readonly Color LoginErrorTextStrong = ColorTranslator.FromHtml("#8F1D15");

    // === Wizard: step rail + step header + selection cards + footer + status ===
    public static readonly Color WizardRail = ColorTranslator.FromHtml("#1E7F88");
    public static readonly Color WizardRailHairline = ColorTranslator.FromHtml("#3D99A1");
    public static readonly Color WizardRailKicker = ColorTranslator.FromHtml("#BFE3E6");
    public static readonly Color WizardRailStepName = ColorTranslator.FromHtml("#C7D2DE");
    public static readonly Color WizardRailSubLabel = ColorTranslator.FromHtml("#BBE0E3");
    public static readonly Color WizardRailActiveFill = ColorTranslator.FromHtml("#33909A");
    public static readonly Color WizardRailChipDoneFill = ColorTranslator.FromHtml("#5AA9B0");
    public static readonly Color WizardContextStripFill = ColorTranslator.FromHtml("#EEF6F7");
    public static readonly Color WizardContextStripBorder = ColorTranslator.FromHtml("#DBE8EA");
    public static readonly Color WizardContextValue = ColorTranslator.FromHtml("#0F4D53");
    public static readonly Color WizardCardBorder = ColorTranslator.FromHtml("#D7DDE4");
    /// <summary>
    /// Copied from Teal at class initialization, so the selected wizard card border matches the
    /// primary accent. This depends on Teal being declared above.
    /// </summary>
    public static readonly Color WizardCardSelectedBorder = Teal;
    public static readonly Color WizardCardSelectedFill = ColorTranslator.FromHtml("#EEF6F7");
    /// <summary>
    /// Repeats the hex of Workspace as a literal instead of aliasing it, so the wizard footer fill
    /// does not follow a workspace color change.
    /// </summary>
    public static readonly Color WizardFooterFill = ColorTranslator.FromHtml("#F7F8F9");
    public static readonly Color WizardFooterTopBorder = ColorTranslator.FromHtml("#E6E9EC");
    /// <summary>
    /// Alias of Ink. It is valid only because Ink is initialized earlier in the class.
    /// </summary>
    public static readonly Color WizardStepHeading = Ink;

    /// <summary>
    /// Status tokens come in Background and Text pairs for success, failed, warning, running and
    /// inactive. Running also has StatusRunningFillText, a white text color defined alongside the
    /// pair.
    /// </summary>
    public static readonly Color StatusSuccessBackground = ColorTranslator.FromHtml("#E7F5EC");
    public static readonly Color StatusSuccessText = ColorTranslator.FromHtml("#0A7C3F");
    public static readonly Color StatusFailedBackground = ColorTranslator.FromHtml("#FDECEB");
    public static readonly Color StatusFailedText = ColorTranslator.FromHtml("#B42318");
    public static readonly Color StatusWarningBackground = ColorTranslator.FromHtml("#FDF4E7");
    public static readonly Color StatusWarningText = ColorTranslator.FromHtml("#8A5A06");
    public static readonly Color StatusRunningBackground = ColorTranslator.FromHtml("#E8F4F5");
    public static readonly Color StatusRunningText = ColorTranslator.FromHtml("#0F6A73");
    public static readonly Color StatusRunningFillText = ColorTranslator.FromHtml("#FFFFFF");
    public static readonly Color StatusInactiveBackground = ColorTranslator.FromHtml("#EEF1F3");
    public static readonly Color StatusInactiveText = ColorTranslator.FromHtml("#6B7580");

    // === Compatibility aliases — the shell chrome tokens ===
    // These bind to the palette above.

    /// <summary>Chrome band fill — dark brand band.</summary>
    public static readonly Color HeaderBackground = Midnight;

    /// <summary>Brand icon accent.</summary>
    public static readonly Color IconAccent = Teal;

    /// <summary>Primary CTA fill — Next / Apply / Save / Add.</summary>
    public static readonly Color PrimaryAccent = Teal;

    /// <summary>Primary CTA hover/pressed tones.</summary>
    public static readonly Color PrimaryAccentHover = TealDark;
    /// <summary>
    /// Pairs with PrimaryAccentHover above. Both copy the darker teal steps, so editing TealDark or
    /// TealPressed restyles every primary button state.
    /// </summary>
    public static readonly Color PrimaryAccentPressed = TealPressed;

    /// <summary>Chrome surface fill for the sidebar.</summary>
    public static readonly Color SidebarBackground = Surface;

    /// <summary>Active/selected sidebar item fill.</summary>
    public static readonly Color ActiveSidebarItemBackground = TealTint;

    /// <summary>Chrome border / divider.</summary>
    public static readonly Color BorderDivider = Border;

    /// <summary>Body ink token — general prose.</summary>
    public static readonly Color BodyText = Ink70;

    /// <summary>Muted ink token — table meta, footers, de-emphasized copy.</summary>
    public static readonly Color MutedText = Ink50;

    /// <summary>De-emphasized tagline ink on the dark band.</summary>
    public static readonly Color HeaderSubtleText = HeaderRailLabel;
}
