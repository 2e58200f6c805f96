using System.Collections.Generic;
using System.Linq;
using HorrorTag.Core;

namespace HorrorTag.Godot;

/// <summary>
/// Observatory-case notes found at each estate location, with their Dutch wording beside them.
/// </summary>
readonly record struct StoryClue(
    /* The note's storable key. */
    string Key,
    /* The note's short heading, shown above its text. */
    string Title,
    /* The note's body text. */
    string Text);

/// <summary>
/// Static lookup of the fixed story notes for each estate location, keyed by HouseStyle and then by
/// site kind. The table's contents are fixed when the program is built, and none of the members
/// shown can add or remove a note.
/// </summary>
static class CaseStoryNotes
{
    /// <summary>
    /// Pairs each note with its Dutch title and text. Only the English StoryClue is returned to
    /// callers of At, so the Dutch fields are read nowhere but Translations.
    /// </summary>
    readonly record struct LocalizedClue(StoryClue Note, string DutchTitle, string DutchText);

    /// <summary>
    /// Every location holds exactly two notes, one per site kind: At gives Supports for the
    /// Darkroom site and Routing for the WorkshopCrank site. Each StoryClue.Key
    /// must be unique across the whole table, since it is the stored identity of a found note.
    /// Changing a Key changes what existing stored values refer to. The Dutch title and text sit
    /// beside their English counterparts so Translations can pair them without a separate lookup.
    /// The table is static readonly and built once on first use of the class. Nothing here modifies
    /// it afterward, so lookups do not need locking. Duplicate HouseStyle keys in the initializer
    /// would not be rejected: indexer assignment overwrites, so the last entry would win without
    /// any error.
    /// </summary>
    static readonly Dictionary<HouseStyle, (LocalizedClue Supports, LocalizedClue Routing)> Notes = new()
    {
        [HouseStyle.Observatory] = (
            new LocalizedClue(
                // <translatable-block: id="content.clue.observatory-exposure" context="Observatory case clue shown in effects, clue lists, and generated completion reports">
                new StoryClue(
                    "observatory-exposure",
                    "Exposure sleeve",
                    "The astronomer wrote ‘Last Stop, acknowledge’ beside 11:59 on the plate sleeve. The figure shifts above the dome in the second exposure, after the lantern goes out."
                    ),
                /* Translator: plate sleeve recording the astronomer's instruction to Last Stop to acknowledge */
                "Platenhoes",
                /* Translator: observatory clue on the plate sleeve */
                "Naast 11:59 schreef de astronoom op de platenhoes ‘Last Stop, bevestig ontvangst’. De gestalte boven de koepel beweegt op de tweede opname, nadat de lantaarn uitgaat."
                /* </translatable-block> */
                ),
            new LocalizedClue(
                // <translatable-block: id="content.clue.observatory-service" context="Observatory case clue shown in effects, clue lists, and generated completion reports">
                new StoryClue(
                    "observatory-service",
                    "Watchman’s return slip",
                    "The watchman wrote that the signal had gone to Last Stop before the dome went dark. The garage clock stopped at 11:59. His watch kept going after he stepped outside."
                    ),
                /* Translator: watchman's return note recording that the signal went to Last Stop before the dome went dark */
                "Retourbriefje van de wachter",
                /* Translator: observatory clue on the watchman's return slip */
                "De wachter schreef dat het signaal al naar Last Stop was gegaan toen het licht in de koepel uitviel. De garageklok stopte op 11:59. Buiten liep zijn horloge door."
                /* </translatable-block> */
                )),
        [HouseStyle.RailDepot] = (
            new LocalizedClue(
                // <translatable-block: id="content.clue.last-stop-dispatch" context="Last Stop Halt case clue shown in effects, clue lists, and generated completion reports">
                new StoryClue(
                    "last-stop-dispatch",
                    "Last dispatch",
                    "The empty train was logged out at 11:59 on three separate nights. The same Observatory message is clipped to each entry. The signalman forwarded it to the Flooded Estate pumps."
                    ),
                /* Translator: final Last Stop dispatch record forwarding an Observatory message to the Flooded Estate */
                "Laatste dienstbericht",
                /* Translator: Last Stop Halt clue on the final dispatch record */
                "De lege trein werd op drie verschillende nachten om 11:59 als vertrokken genoteerd. Aan elke regel hangt hetzelfde bericht van de sterrenwacht. De seinwachter stuurde het door naar de pompen van het Overstroomde Landgoed."
                /* </translatable-block> */
                ),
            new LocalizedClue(
                // <translatable-block: id="content.clue.last-stop-circuit" context="Last Stop Halt case clue shown in effects, clue lists, and generated completion reports">
                new StoryClue(
                    "last-stop-circuit",
                    "Freight circuit tag",
                    "Someone tagged the breaker ‘Disconnected at 11:58.’ The log below it records another 11:59 signal from the Observatory, relayed along the pump station line with the circuit still open."
                    ),
                /* Translator: disconnected freight circuit tag with an Observatory signal relayed along the pump station line */
                "Label aan de goederenschakelaar",
                /* Translator: Last Stop Halt clue on the disconnected freight tag */
                "Op het label aan de schakelaar staat ‘Afgekoppeld om 11:58’. Het logboek eronder vermeldt een nieuw signaal van de sterrenwacht om 11:59, doorgestuurd naar het pompstation terwijl de stroomkring nog open was."
                /* </translatable-block> */
                )),
        [HouseStyle.FloodedEstate] = (
            new LocalizedClue(
                // <translatable-block: id="content.clue.estate-pump-tag" context="Flooded Estate case clue shown in effects, clue lists, and generated completion reports">
                new StoryClue(
                    "estate-pump-tag",
                    "Pump wrench tag",
                    "The tag records an 11:59 message from Last Stop and a waterline measured after the pumps were shut down. On the reverse is the acknowledgement from the Infirmary night ward."
                    ),
                /* Translator: pump wrench label recording Last Stop's message and an infirmary acknowledgement */
                "Label aan de pompsleutel",
                /* Translator: Flooded Estate clue on the pump wrench tag */
                "Op het label staat een bericht van Last Stop van 11:59 en een waterpeil dat werd gemeten nadat de pompen waren stilgelegd. Op de achterkant staat de ontvangstbevestiging van de nachtafdeling van de kliniek."
                /* </translatable-block> */
                ),
            new LocalizedClue(
                // <translatable-block: id="content.clue.estate-winch-log" context="Flooded Estate case clue shown in effects, clue lists, and generated completion reports">
                new StoryClue(
                    "estate-winch-log",
                    "Hoist tally",
                    "The hoist tally counts three evacuees at 11:59. They signed again on the next two nights. The destination column lists the Infirmary’s night ward."
                    ),
                /* Translator: pumphouse hoist tally of evacuees, with a destination column naming the Infirmary night ward */
                "Hijslijst",
                /* Translator: Flooded Estate clue on the hoist tally */
                "De hijslijst telt om 11:59 drie evacués. De daaropvolgende twee nachten tekenden ze opnieuw. In de kolom voor bestemming staat de nachtafdeling van de kliniek."
                /* </translatable-block> */
                )),
        [HouseStyle.Asylum] = (
            new LocalizedClue(
                // <translatable-block: id="content.clue.infirmary-register" context="Infirmary case clue shown in effects, clue lists, and generated completion reports">
                new StoryClue(
                    "infirmary-register",
                    "Night ward register",
                    "The same three arrivals from the Flooded Estate are entered at 11:59 each night. The nurse sent a runner to Hunting Lodge when none of them could remember the trip."
                    ),
                /* Translator: night ward register of the same arrivals from the Flooded Estate each night */
                "Register van de nachtafdeling",
                /* Translator: infirmary clue on the night ward register */
                "Elke nacht worden om 11:59 dezelfde drie aankomsten van het Overstroomde Landgoed genoteerd. De verpleegkundige stuurde iemand naar Hunting Lodge toen geen van hen zich de reis kon herinneren."
                /* </translatable-block> */
                ),
            new LocalizedClue(
                // <translatable-block: id="content.clue.infirmary-service" context="Infirmary case clue shown in effects, clue lists, and generated completion reports">
                new StoryClue(
                    "infirmary-service",
                    "Laundry dispatch slip",
                    "Someone bundled three dry coats for patients admitted out of the flood. The delivery slip says the porter’s whistle at Hunting Lodge would confirm that their message got through."
                    ),
                /* Translator: infirmary laundry dispatch bundling dry coats for patients admitted out of the flood, with an acknowledgement to be whistled back */
                "Verzendbriefje van de wasserij",
                /* Translator: infirmary clue on the laundry dispatch slip */
                "Iemand bundelde drie droge jassen voor de patiënten die uit het overstroomde gebied waren opgenomen. Volgens het verzendbriefje moest een fluitsignaal bij Hunting Lodge bevestigen dat hun bericht was aangekomen."
                /* </translatable-block> */
                )),
        [HouseStyle.HuntingLodge] = (
            new LocalizedClue(
                // <translatable-block: id="content.clue.lodge-chart" context="Hunting Lodge case clue shown in effects, clue lists, and generated completion reports">
                new StoryClue(
                    "lodge-chart",
                    "Creek watch chart",
                    "The chart records the Infirmary whistle at 11:59 even after the ford flooded. The lookout marked a second signal downhill, where Hollow Farmhouse had answered with its barn lamp."
                    ),
                /* Translator: creek watch chart recording both the Infirmary acknowledgement whistle and Hollow Farmhouse's barn lamp reply downhill */
                "Wachtkaart van de beek",
                /* Translator: Hunting Lodge clue on the creek watch chart */
                "De kaart vermeldt om 11:59 het fluitsignaal van de kliniek, zelfs nadat de doorwaadbare plaats was overstroomd. De uitkijk tekende een tweede signaal lager op de helling aan. Vanaf Hollow Farmhouse was met de schuurlamp geantwoord."
                /* </translatable-block> */
                ),
            new LocalizedClue(
                // <translatable-block: id="content.clue.lodge-whistle" context="Hunting Lodge case clue shown in effects, clue lists, and generated completion reports">
                new StoryClue(
                    "lodge-whistle",
                    "Blind keeper’s slip",
                    "The blind keeper counted the Infirmary’s whistle twice after he broke the reed. He told the farmhouse to keep its lamp down after 11:59. The same lamp came on again."
                    ),
                /* Translator: blind keeper note describing the Infirmary whistle after the reed broke and a repeated farmhouse lamp reply */
                "Briefje van de hutwachter",
                /* Translator: Hunting Lodge clue on the blind keeper's slip */
                "Nadat hij het rietje had gebroken, telde de hutwachter nog tweemaal het fluitsignaal van de kliniek. Hij vroeg de boerderij de lamp na 11:59 uit te laten. Toch ging diezelfde lamp opnieuw aan."
                /* </translatable-block> */
                )),
        [HouseStyle.Farmhouse] = (
            new LocalizedClue(
                // <translatable-block: id="content.clue.farmhouse-hook" context="Hollow Farmhouse case clue shown in effects, clue lists, and generated completion reports">
                new StoryClue(
                    "farmhouse-hook",
                    "Barn lamp instructions",
                    "The instructions tied to the barn hook say to turn the lamp toward the Outbuildings when Hunting Lodge whistles. The keeper added that the broken lamp still casts a beam at 11:59."
                    ),
                /* Translator: instructions to aim the barn lamp at the Outbuildings after a Hunting Lodge signal */
                "Instructies voor de schuurlamp",
                /* Translator: Hollow Farmhouse clue on the barn lamp instructions */
                "Volgens de instructies aan de schuurhaak moet de lamp naar de bijgebouwen worden gedraaid zodra Hunting Lodge fluit. De wachter schreef erbij dat de kapotte lamp om 11:59 nog steeds een lichtbundel werpt."
                /* </translatable-block> */
                ),
            new LocalizedClue(
                // <translatable-block: id="content.clue.farmhouse-crank" context="Hollow Farmhouse case clue shown in effects, clue lists, and generated completion reports">
                new StoryClue(
                    "farmhouse-crank",
                    "Cellar keeper’s note",
                    "The keeper heard the Hunting Lodge whistle from the cellar at 11:59. Through the grate he saw the Outbuildings answer a farmhouse lamp he had already put out."
                    ),
                /* Translator: cellar keeper's note on hearing Hunting Lodge's whistle and seeing the Outbuildings answer a farmhouse lamp he had already put out */
                "Briefje van de kelderwachter",
                /* Translator: Hollow Farmhouse clue on the cellar keeper's note */
                "Om 11:59 hoorde de wachter vanuit de kelder het fluitsignaal van Hunting Lodge. Door het rooster zag hij de bijgebouwen antwoorden op de boerderijlamp die hij al had gedoofd."
                /* </translatable-block> */
                )),
        [HouseStyle.Outbuildings] = (
            new LocalizedClue(
                // <translatable-block: id="content.clue.outbuildings-lantern" context="Outbuildings case clue shown in effects, clue lists, and generated completion reports">
                new StoryClue(
                    "outbuildings-lantern",
                    "Lantern relay card",
                    "Drawn arrows carry the farmhouse light across the yard to Blackwood Manor. Beside 11:59 the watchman wrote that he could see the Manor’s reply before he lit his own lantern."
                    ),
                /* Translator: card of arrows from the barn lamp to the Manor and a watchman's note that he saw the Manor's reply before lighting his own lantern */
                "Signaalkaart bij de lantaarn",
                /* Translator: Outbuildings clue on the lantern relay card */
                "Pijlen leiden het licht van de boerderij over het erf naar Blackwood Manor. Naast 11:59 schreef de wachter dat hij het antwoord van het landhuis al zag voordat hij zijn eigen lantaarn aanstak."
                /* </translatable-block> */
                ),
            new LocalizedClue(
                // <translatable-block: id="content.clue.outbuildings-hoist" context="Outbuildings case clue shown in effects, clue lists, and generated completion reports">
                new StoryClue(
                    "outbuildings-hoist",
                    "Watchman’s duty card",
                    "The duty card tied to the sling orders one last signal to the Manor chapel at 11:59. The watchman crossed it out after the fuel ran dry. The next night, the chapel bell answered anyway."
                    ),
                /* Translator: watchman's duty card calling for a final relay to the Manor chapel which the watchman crossed out, yet the bell answered anyway */
                "Dienstkaart van de wachter",
                /* Translator: Outbuildings clue on the watchman's duty card */
                "Op de dienstkaart aan de hijsband staat dat om 11:59 een laatste signaal naar de kapel van het landhuis moest. De wachter streepte het door toen de brandstof op was. De volgende nacht antwoordde de kapelbel toch."
                /* </translatable-block> */
                )),
        [HouseStyle.Victorian] = (
            new LocalizedClue(
                // <translatable-block: id="content.clue.manor-bell" context="Manor case clue shown in effects, clue lists, and generated completion reports">
                new StoryClue(
                    "manor-bell",
                    "Chapel strike sheet",
                    "The bell’s strike sheet records a reply from the Outbuildings at 11:59. Three short rings were meant to close the Observatory line. The last ring is written in the astronomer’s hand."
                    ),
                /* Translator: chapel bell strike sheet recording the Outbuildings reply and that three rings were meant to close the Observatory line */
                "Luidregister van de kapel",
                /* Translator: Blackwood Manor clue on the chapel bell strike sheet */
                "In het luidregister staat een antwoord van de bijgebouwen om 11:59. Drie korte klokslagen moesten de lijn naar de sterrenwacht sluiten. De laatste klokslag is genoteerd in het handschrift van de astronoom."
                /* </translatable-block> */
                ),
            new LocalizedClue(
                // <translatable-block: id="content.clue.manor-ledger" context="Manor case clue shown in effects, clue lists, and generated completion reports">
                new StoryClue(
                    "manor-ledger",
                    "Servants’ final entry",
                    "The ledger says to ring three times for the Observatory, then stop. At 11:59 the bell rang by itself. The next entry repeats the first, down to the ink blot."
                    ),
                /* Translator: servants' ledger ringing three times for the Observatory and stopping, with the next entry repeating the instruction down to the ink blot */
                "Laatste regel in het personeelsregister",
                /* Translator: Blackwood Manor clue on the final servants' ledger entry */
                "In het register staat dat de bel driemaal moet luiden voor de sterrenwacht en daarna moet zwijgen. Om 11:59 luidde de bel uit zichzelf. De volgende regel herhaalt de vorige, tot en met de inktvlek."
                /* </translatable-block> */
                ))
    };

    /// <summary>
    /// Returns the English note a player finds at the given location and site. The Dutch wording is
    /// not reachable through this method; it is reached only through Translations. The result is a
    /// nullable value-type StoryClue, so callers must check HasValue rather than compare against a
    /// null reference.
    /// </summary>
    public static StoryClue? At(HouseStyle style, ObservatoryCaseSiteKind site)
    {
        // A HouseStyle with no entry in the table yields null instead of throwing. Every location
        // that should have notes needs its own entry, with both slots filled.
        if (Notes.TryGetValue(style, out (LocalizedClue Supports, LocalizedClue Routing) notes))
        {
            // Only the two site kinds held in the tuple map to a note. Any other
            // ObservatoryCaseSiteKind value, including one added later or an undefined cast
            // integer, gets null rather than an exception, so a new site kind silently has no
            // notes until a third field is added to the tuple and an arm is added here.
            return site switch
            {
                ObservatoryCaseSiteKind.Darkroom => notes.Supports.Note,
                ObservatoryCaseSiteKind.WorkshopCrank => notes.Routing.Note,
                _ => null,
            };
        }

        return null;
    }

    /// <summary>
    /// Produces four pairs per location in a fixed order: Supports title, Supports text, Routing
    /// title, Routing text. With the eight locations in the table that gives 32 pairs. The order
    /// between locations follows Dictionary enumeration, which for a table filled once and never
    /// changed is in practice insertion order, but nothing here guarantees it, so callers should
    /// not depend on it. Duplicate English strings are not removed; if two notes ever share a
    /// title, the pair appears twice. Adding a field to LocalizedClue that needs translating means
    /// adding its pair here as well, or it will be left out of the list.
    /// </summary>
    public static IEnumerable<(string English, string Dutch)> Translations =>
        Notes.Values.SelectMany(notes => new (string English, string Dutch)[]
        {
            (notes.Supports.Note.Title, notes.Supports.DutchTitle),
            (notes.Supports.Note.Text, notes.Supports.DutchText),
            (notes.Routing.Note.Title, notes.Routing.DutchTitle),
            (notes.Routing.Note.Text, notes.Routing.DutchText),
        });
}
