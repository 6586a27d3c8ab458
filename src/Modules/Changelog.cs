/*
 * Renders a static release-notes page inside the ZeroTweaks ImGui interface, rebuilt from
 * hard-coded text every time it is drawn. DrawChangelog draws one page header and then calls
 * DrawVersion once per release, newest first, passing the version string, a flag that marks the
 * current release, and that release's bullet lines. DrawVersion picks an accent color from that
 * flag and sizes a card from the bullet count. It then hands a drawing callback to the shared
 * DrawCard helper, which renders the section header and the bullets. No state is kept between
 * frames, so the page is meant to be drawn from inside an ImGui frame, like any other ImGui call
 * sequence.
 */
using Dalamud.Bindings.ImGui;
using System.Numerics;
using static ZeroTweaks.Windows.LootTheme;
using static ZeroTweaks.Windows.LootUi;

namespace ZeroTweaks.Modules
{
    /// <summary>
    /// Stateless static class: every string shown on the page is a literal in DrawChangelog, so
    /// editing the changelog means editing code and rebuilding.
    /// </summary>
    public static class Changelog
    {
        /// <summary>
        /// Draws the whole page top to bottom, and the order of the DrawVersion calls is the order
        /// on screen. To add a release, insert a new DrawVersion call directly below the header
        /// with current set to true. Then change the previous release's flag to false, otherwise
        /// two cards would both get the Gold accent and the Current release label.
        /// </summary>
        public static void DrawChangelog()
        {
            // One page heading per draw, using the Gold accent; the three strings and the color
            // are passed straight to the shared header helper, which decides how each is laid out.
            DrawPageHeader("Changelog", "Recent ZeroTweaks improvements and compatibility updates.", Gold, "RELEASE NOTES");
            // The only call with current set to true, so this card alone gets the Gold accent and
            // the Current release label. With three bullets its card height works out to 58 + 3 *
            // 32 = 154.
            DrawVersion("1.1.0.10", true,
                "Party Finder Next Page now invokes the exact native callback 22 captured from a successful manual page change.",
                "Repeated page changes no longer depend on button event objects that FFXIV rebuilds between pages, fixing automatic traversal from page 2 to page 3 and beyond.",
                "Removed the temporary LookingForGroup callback hook and scanner-status traces from the diagnostic build.");
            // From this release downward every call passes false, so each older card uses the Need
            // accent and its section header gets a null label. Three bullets again give a height
            // of 154.
            DrawVersion("1.1.0.9", false,
                "Added temporary native LookingForGroup callback tracing so a working manual Next Page action can be compared with the automatic page event.",
                "Callback diagnostics record the current page, origin, update-state flag and exact typed callback values directly in scanner status and the Dalamud log.",
                "Restored the direct ReceiveEvent page path that still advances page 1 to page 2 while the final page callback is measured.");
            DrawVersion("1.1.0.8", false,
                "Page navigation now runs through FFXIV's native InvokeListener UI-input dispatcher instead of calling the addon's ReceiveEvent handler directly.",
                "The dispatcher preserves the registered ButtonClick event and parameter while executing the same intermediate native input path as an actual UI interaction.",
                "Page-switch diagnostics now report the InvokeListener result together with the event type and parameter.");
            DrawVersion("1.1.0.7", false,
                "Replaced the synthetic Party Finder page-button listener call with the native LookingForGroup addon ReceiveEvent path used by current Dalamud UI automation.",
                "Next and Previous Page actions now preserve the original registered event type and parameter after FFXIV rebuilds the controls between result pages.",
                "Failed transitions report the last native event type and parameter and also write the dispatch to the Dalamud log for precise in-game diagnostics.");
            // Four bullet strings, so DrawVersion budgets 58 + 4 * 32 = 186 for this card. Each
            // string becomes its own bullet row, so splitting or merging sentences changes the
            // reserved height.
            DrawVersion("1.1.0.6", false,
                "Complete Party Finder searches now finish each page on the native terminal listing segment instead of a short quiet-period guess.",
                "Removed the forced listing refresh that could race a native Next Page action and reload page 2 while page 3 was opening.",
                "Page transitions now wait for either new listing packets or the confirmed native page label, with slow bounded retries and a longer safety window.",
                "The corrected shared traversal is used by both Party Finder Search and Gil Party Finder scans.");
            DrawVersion("1.1.0.5", false,
                "Corrected native Party Finder page detection: result ranges beginning at 1, 51 and 101 are now mapped to logical pages 1, 2 and 3.",
                "Failed automatic searches now close Party Finder when ZeroTweaks opened it, while a window opened by the player remains untouched.",
                "Added page-text regression coverage for result ranges and native page-count labels.");
            // Five bullets here, giving 58 + 5 * 32 = 218. Several of these lines are long and
            // will wrap in a narrow window, but the budget still counts them as one row each.
            DrawVersion("1.1.0.4", false,
                "Hardened complete Party Finder scans with verified page numbers, longer page spacing, five native Next Page attempts and an explicit refresh after every confirmed transition.",
                "Unexpected manual page changes stop an active automatic scan without deleting cached results; ordinary manual browsing continues to add or update entries without page-local cleanup.",
                "Normal Trial Roulette duties no longer open the Loot window after duty completion, and an empty live Loot view now has a transparent background.",
                "Party Finder Search Objective and Completion Status now use one native-style selection each, while saved search and recruitment preset text changes require Edit and Save.",
                "Expanded and viewport-clamped the status-bar quick-access window, and allowed the main configuration window to be resized substantially narrower.");
            // Four bullets, height 186. The version string is also part of the card's ImGui ID, so
            // every release string in this method has to stay unique.
            DrawVersion("1.1.0.3", false,
                "Search all PF results now returns to the first native Party Finder page and activates Next Page until the final page is reached.",
                "Party Finder Search and Gil Party Finder share one page traversal, collecting and reconciling all 50-entry pages as one result set.",
                "A successful or cancelled scan closes Party Finder only when ZeroTweaks opened it; a window that was already open remains open.",
                "Failed and timed-out scans leave Party Finder visible for inspection and never delete previous results.");
            DrawVersion("1.1.0.2", false,
                "Added Search all PF results directly to the Gil Party Finder module.",
                "Gil searches now stage every matching offer and update the visible results only after the current native result refresh has arrived.",
                "Successful searches remove Gil offers that no longer exist, while cancellation keeps the previous list unchanged.",
                "Timed-out searches retain old results and safely add only newly received Gil offers.");
            DrawVersion("1.1.0.1", false,
                "Added a selectable Show Why rejected details option to Party Finder Search.",
                "Search all PF results now opens the native Party Finder and requests a complete refresh of the current native result page.",
                "Results are reconciled atomically only after the complete search succeeds; cancelled or timed-out scans never delete existing entries.",
                "Manual Party Finder page changes now add or update cached entries instead of repeatedly removing results from other pages.",
                "Corrected native loot-rule values so Normal, Greed Only and Lootmaster filters are matched exactly.");
            DrawVersion("1.1.0.0", false,
                "Party Finder results now follow complete native refresh snapshots: closed, full or otherwise missing listings are removed after the next refresh.",
                "Updated listings replace their previous result and can notify again when relevant slots, rules or descriptions change.",
                "Party Finder Search now caches matches and adds native Loot Rule, Unrestricted Party, Minimum Item Level, Silence Echo and One Player per Job filters.",
                "Added result sorting, reusable Party Finder Search presets, scanner health values and a recent Why rejected view.",
                "Added configuration JSON import/export, automatic pre-migration/import backups, anonymized one-session debug logging and delayed text-setting saves.",
                "Unreadable loot history is preserved as a recovery file, Lightless is restored when its integration is disabled, and Local AI requests now have cancellation, timeout, error and concurrency handling.",
                "Aligned every sidebar module label to the same fixed left edge.");
            // Five bullets, height 218; as with every entry, the bullets are drawn in exactly the
            // order they are written here.
            DrawVersion("1.0.9.2", false,
                "Fixed Party Finder Search offering a manually selected job even when that job was already present in a One Player per Job listing.",
                "The matcher now combines native open-slot masks with JobsPresent before assigning configured jobs.",
                "Any-member mode excludes only already-present jobs while continuing to evaluate the remaining configured jobs.",
                "Added an optional Party Finder Search debug log to the Dashboard with copy and clear actions.",
                "Debug entries include native slot masks, accepted jobs, JobsPresent, One Player per Job and the exact match or rejection reason.");
            DrawVersion("1.0.9.1", false,
                "Expanded Party Finder Search with a selectable live-party or manual job source.",
                "Manual search parties support multiple entries of the same job and can be copied from the current normal or Cross-World party.",
                "Added searchable individual-duty selection backed by native ContentFinderCondition row IDs.",
                "Added minimum and maximum required average item-level filters.",
                "Added native Objective filters for None, Duty Completion, Practice and Loot.",
                "Added native Completion Status filters for no requirement, Duty Complete, Duty Incomplete and Duty Complete with weekly reward unclaimed.");
            // Four bullets, height 186. The third bullet is a single long string that will wrap
            // onto several lines, while its height budget stays at 32.
            DrawVersion("1.0.9.0", false,
                "Added Party Finder Search for normal and Cross-World parties.",
                "Current party jobs are matched against separate accepted slots so the complete group can be validated without false role matches.",
                "Added selectable whole-party or any-member matching, World/Data Center scope, categories, open-slot and remaining-time limits, item-level limits, beginner-friendly filtering and required/excluded keywords.",
                "Added optional notifications and sounds, direct or chat-link listing actions, live party inspection, demo results, status-bar integration, quick access and /zt pf search commands.");
            DrawVersion("1.0.8.5", false,
                "Vertically centered player names and decisions in Open and Revealing Rolls rows.",
                "UNKNOWN, DECISION LOCKED, NEED, GREED and PASS now share the exact same row center as the corresponding player name at every UI scale.",
                "Expanded the YOUR ROLL / YOUR DECISION panel to its complete content height and disabled internal mouse-wheel scrolling.");
            DrawVersion("1.0.8.4", false,
                "Vertically aligned resolved roll values with player names and progress bars in every loot row.",
                "Saved Party Finder template cards now use their measured content height instead of reserving excessive empty space.",
                "Dynamic cards can shrink again when their content becomes shorter or entries are removed.");
            DrawVersion("1.0.8.3", false,
                "Added Party Finder Templates and the Loot Tracker live window to dashboard quick access and the status-bar right-click menu.",
                "The Loot Live Window action now always opens the live view instead of toggling an already open window closed.",
                "Loot Live Window can also be selected as the direct status-bar click destination.");
            DrawVersion("1.0.8.2", false,
                "Changelog entries now wrap inside the available card width instead of being clipped when the ZeroTweaks window is narrow.",
                "Wrapped bullet entries automatically expand their release card so every line remains visible.");
            // Four bullets, height 186. A version string mentioned inside a bullet's text is plain
            // display text and does not affect the card's ID.
            DrawVersion("1.0.8.1", false,
                "Party Finder templates now open the native Recruit Members editor directly instead of stopping at the PF browser.",
                "Exact duties are restored through the native category and duty-selection path before the remaining fields are applied.",
                "All 48 role/class slot masks are captured and restored after duty selection so the game cannot reset them.",
                "Capturing now requires the visible Recruit Members editor, preventing incomplete snapshots. Existing 1.0.8.0 presets are marked for one-time recapture.");
            DrawVersion("1.0.8.0", false,
                "Added Party Finder templates that capture the latest native recruitment setup, including duty, objective, restrictions, loot rule, language, item level, party slots and description.",
                "Saved templates can be renamed, edited, duplicated, refreshed from the current setup and loaded back into FFXIV's native Party Finder.",
                "Loading a template opens the native Party Finder for final review; ZeroTweaks never publishes a recruitment automatically.",
                "Added /zt pf templates plus dashboard status-bar routing to the new module.");
            // The escaped quotes in these literals make the quotation marks appear on screen as
            // part of the text.
            DrawVersion("1.0.7.4", false,
                "Gil Party Finder matching now accepts reward offers written as an amount followed by \"for\", such as \"3 Mil for Wings\".",
                "The rule supports multiline recruitment details while existing explicit-sale exclusions remain active.");
            DrawVersion("1.0.7.3", false,
                "Added a selectable Gil Party Finder match sound with all 16 native FFXIV chat sound effects.",
                "Added an instant Preview action so every sound can be tested before choosing it.",
                "Sound-only alerts now work even when the visual match notification is disabled.");
            DrawVersion("1.0.7.2", false,
                "Added per-helper payout phrases such as \"per person\", \"per player\", \"per helper\" and \"per member\" to Gil Party Finder matching.",
                "Added German equivalents including \"pro Person\", \"pro Spieler\" and \"pro Helfer\".",
                "Weapon-coffer recruitment text and line breaks no longer prevent a valid match, while explicit sales remain excluded.");
            DrawVersion("1.0.7.1", false,
                "Removed the redundant status-icon checkbox from the global sidebar; all DTR settings remain together on the dashboard.",
                "Added a dedicated Commands category below Changelog with every command, parameter, alias and reward-format example.",
                "Added direct dashboard, command-reference and player-statistics slash commands.");
            DrawVersion("1.0.7.0", false,
                "Added a dashboard with live module, loot and Gil Party Finder status plus global quick actions.",
                "Made DTR contents, status colors, click destination and right-click quick menu individually configurable.",
                "Added an optional native notification sound for new Gil Party Finder matches.",
                "Added CSV export and a separate average/highest player-roll statistics window to loot history.",
                "Expanded /zt commands with module toggles, PF clearing/minimum reward, DTR control, status output and theme toggle.",
                "Expanded the UI Builder with undo/redo, drag reordering, grid snapping, auto-alignment, templates, Crimson preview, JSON import/export and component C#.");
            DrawVersion("1.0.6.8", false,
                "Added /zt subcommands for Loot Tracker, Gil Party Finder, Local AI, Lightless, UI Builder, loot history, changelog and themes.",
                "Added an optional compact ZT entry to Dalamud's server-info status bar; clicking it opens the ZeroTweaks window.",
                "The status entry can be enabled or disabled globally from the main sidebar.");
            DrawVersion("1.0.6.7", false,
                "Expanded Gil offer matching for player-payout phrases such as \"1 mil each\" and the common typo \"eacn\".",
                "Added million abbreviations such as \"mill\" and \"mills\" and use the highest advertised amount when success and failure payouts differ.",
                "Obvious item-sale listings remain excluded from Gil helper results.");
            DrawVersion("1.0.6.6", false,
                "Added the final ZT Core logo to the Crimson Neon theme.",
                "The broken zero ring and restrained red energy wave echo the theme animation while keeping ZT readable at sidebar size.",
                "The original ZeroTweaks logo remains active in the classic Zero Loot theme.");
            DrawVersion("1.0.6.5", false,
                "Refined Crimson Neon with neutral black and graphite surfaces instead of red-tinted panels.",
                "Restored distinct violet, amber, green and gray semantic colors so only primary highlights use neon red.",
                "Added a subtle travelling red light wave across page dividers and card edges.");
            DrawVersion("1.0.6.4", false,
                "Added the selectable Crimson Neon interface theme with black surfaces and dark red neon accents.",
                "Theme selection is available in the main sidebar and the Loot Tracker Style menu.",
                "The selected theme is saved and applies across ZeroTweaks windows, cards, controls, status colors and loot rows.");
            DrawVersion("1.0.6.3", false,
                "Added a selectable listing action that can open a match directly in the native Party Finder detail window without writing to chat.",
                "The existing clickable chat-link action remains available as an alternative.",
                "The Matches card now shrinks again when results are cleared, filtered out or expire.");
            // A single bullet, the smallest card on the page: 58 + 1 * 32 = 90.
            DrawVersion("1.0.6.2", false,
                "Corrected Party Finder party sizes: filled players are now shown against the listing capacity instead of adding both values.");
            DrawVersion("1.0.6.1", false,
                "Added an Open Listing action to every live Gil Party Finder result.",
                "The action writes a native clickable Party Finder link to game chat, which opens the exact listing.");
            DrawVersion("1.0.6.0", false,
                "Added a Gil Party Finder scanner for English and German reward listings.",
                "Recognizes amounts such as 500k, 1.5m and 250,000 Gil, with a configurable minimum reward.",
                "Matching listings show their host, world, duty, party size, description and remaining time.",
                "Optional Dalamud notifications announce newly discovered offers.");
            DrawVersion("1.0.5.6", false,
                "Centered the API 15 badge precisely in the sidebar.",
                "Vertically aligned player names, roll progress bars and result values in resolved loot rows.");
            DrawVersion("1.0.5.5", false,
                "Replaced fixed main-card assumptions with measured content heights to prevent clipping at different UI scales.",
                "Each main tab now has an independent scroll position and returns to the top when selected.",
                "Corrected the final hidden player row, Lightless rules and Separate Workspace action sizing.");
            DrawVersion("1.0.5.4", false,
                "Expanded loot cards now show every player row, including in Compact mode, and grow the window when needed.",
                "Revealed player rows now include a colored 0-99 progress bar for the rolled value.",
                "Main UI cards no longer have their own scrollbars; Local AI responses and Lightless rules expand with their content.");
            DrawVersion("1.0.5.3", false,
                "Fixed duplicate loot cards when chat describes an item with an added quantity phrase such as \"pair of\".",
                "Loot events now prefer the embedded item ID and use quantity-tolerant names only as a safe fallback.",
                "Multiple real drops of the same item remain separated by their native loot-slot keys.");
            DrawVersion("1.0.5.2", false,
                "Unified the complete ZeroTweaks interface with the Zero Loot visual language.",
                "Added dark cards, calmer spacing, accent colors and consistent controls across every tool.",
                "Restyled the main navigation, Local AI, Lightless, changelog and standalone UI Builder.");
            DrawVersion("1.0.5.1", false,
                "Added the Zero Loot theme and a ready-made styled dashboard template to the UI Builder.",
                "Added styled headers, metric rows, cards, status rows, progress bars and badges.",
                "Generated C# now includes the selected Zero Loot colors, rounding and card helpers.");
            DrawVersion("1.0.5.0", false,
                "Added a visual Dalamud UI Builder with live previews and multiple saved projects.",
                "Added common ImGui components, editable properties and layout reordering.",
                "Added ready-to-use API 15 Window class generation and clipboard export.");
            DrawVersion("1.0.4.2", false,
                "Closes drops when their native loot slot disappears without a result message.",
                "Closes unresolved drops as unclaimed when leaving a duty.",
                "Made result animations clearly visible with a longer pulsing card highlight.");
            DrawVersion("1.0.4.1", false,
                "Reads item IDs and the real remaining roll time from FFXIV's native loot state.",
                "Shows your decision as submitted while its type and value are still hidden.",
                "Added automatic opening after successful duty completion.",
                "Improved Lumina icon matching and replaced unreliable glyph icons.",
                "Refined the loot cards with calmer borders, spacing and colors.");
            // Ten bullets, the longest list on the page, so this card gets the largest budget: 58
            // + 10 * 32 = 378.
            DrawVersion("1.0.4.0", false,
                "Added Open, Revealing and Resolved states for shared loot drops.",
                "Added a five-minute countdown for loot-list events.",
                "Foreign roll values stay hidden until the game announces the result.",
                "Actual winners and result times still come from the obtain message.",
                "Added handling for lost items when all players pass.",
                "Added Full, Compact and Minimal Zero Loot layouts.",
                "Added configurable auto-open modes, collapse delay and reduced motion.",
                "Extended local duty history with open time, duration and pass source.",
                "Moved loot-event state updates onto the framework thread.",
                "Added an offline interactive UI preview and parser smoke tests.");
            DrawVersion("1.0.3.9", false,
                "Fixed plugin loading when Dalamud constructs the plugin outside the framework thread.",
                "Moved loot tracker game-state initialization to the next framework tick.");
            DrawVersion("1.0.3.8", false,
                "Completed loot drops now store the actual winner and completion time.",
                "Added item icons and Lumina-based item tooltips.",
                "Added a comparison between your roll and the current leader.",
                "Added automatic collapsing and configurable removal of completed drops.",
                "Added configurable automatic opening of the loot window.",
                "Added a persistent local loot history grouped by duty.",
                "Fixed delayed Lightless toggles during rapid territory changes.",
                "Restricted loot parsing to loot-related chat channels.");
            // Oldest entry and last call on the page; after its card only the trailing spacing
            // from DrawVersion is drawn.
            DrawVersion("1.0.3.7", false,
                "Updated the plugin to Dalamud API 15 and .NET 10.",
                "Improved the loot tracker window and added demo data.",
                "Added opacity, fading, background blur and title-bar options.");
        }

        /// <summary>
        /// Draws one release card. Because changes is a params array, each bullet is passed as a
        /// separate argument, and a call with no bullets still works: the loop does nothing and the
        /// card holds only its header, with a height of 58. The version string is used both in the
        /// visible title and in the card's ImGui ID.
        /// </summary>
        private static void DrawVersion(string version, bool current, params string[] changes)
        {
            // The current release is highlighted with Gold and every other release uses Need. The
            // same accent goes to the section header and to DrawCard, so title and card always
            // match.
            var accent = current ? Gold : Need;
            // The height comes from the bullet count alone: a fixed 58 plus 32 per bullet, so
            // three bullets give 154 and ten give 378. Text length plays no part, so a bullet that
            // wraps onto several lines gets the same 32 as a one-line bullet. Whether the card
            // grows beyond this figure is up to DrawCard, which is called here with true as its
            // last argument.
            var height = 58 + changes.Length * 32;
            DrawCard("##Changelog" + version, height, () =>
            {
                // Older releases pass null as the second argument, so only the card drawn with
                // current set to true shows the Current release label.
                DrawSectionHeader("Version " + version, current ? "Current release" : null, accent);
                // The bullets are drawn in the order they were passed, so the argument order in
                // DrawChangelog is the on-screen order within each card.
                foreach (var change in changes)
                {
                    // ImGui.Bullet draws only the bullet marker. The SameLine call that follows
                    // keeps the text on the marker's line; without it, each text line would drop
                    // below its bullet.
                    ImGui.Bullet();
                    ImGui.SameLine();
                    // TextWrapped breaks the text at the right edge of the available content width
                    // instead of clipping it, so in a narrow window one change can take up several
                    // lines.
                    ImGui.TextWrapped(change);
                }
            }, accent, true);
            // Called after DrawCard has finished, so this adds vertical space between one release
            // card and the next rather than inside the card.
            ImGui.Spacing();
        }
    }
}
