/*
 * Fills a two-level table of display texts when the service is constructed: an outer dictionary
 * maps an int text identifier to an inner dictionary, which maps a culture tag to the wording for
 * that culture. Each inner table gets one entry for each of the three tags declared at the end of
 * the class: en-US, en-GB and de-DE. Dictionary.Add throws ArgumentException for a key that is
 * already present, so construction stops if two identifiers share an int value or a tag repeats
 * inside one table. Many texts carry numbered slots such as {0} that are read only once values are
 * put into them.
 */
using System.Collections.Generic;

namespace welvanix.technologies.core.services.localization
{
    /// <summary>
    /// Service with the language strings of the module.
    /// </summary>
    public sealed partial class TechnologyLanguageStringResourceService : welvanix.core.framework.services.Service
    {
        /// <summary>
        /// Default constructor.
        /// </summary>
        public TechnologyLanguageStringResourceService()
        {
            // The outer table must exist before the first Add, because every call below writes
            // into this field. Each new service instance gets its own table and starts with
            // exactly the entries listed in this constructor. Lookup by identifier does not depend
            // on the order of the Add calls, so a section can be moved or regrouped freely, as
            // long as no identifier ends up added twice.
            moduleLanguageStrings = new Dictionary<int, Dictionary<string, string>>();

            #region Analyzers

            #region TechnologyAlAnalyzerCreatorOwener

            // Each entry is one Add on the outer table, and its value is a new inner dictionary
            // built by a collection initializer. Every brace pair in that initializer is itself an
            // Add on the inner dictionary, so a culture tag listed twice in one entry throws just
            // as a repeated identifier does. The inner dictionary uses the default string
            // comparison, which is ordinal and case-sensitive, so a lookup must use the tag
            // spelled exactly as in the constants.
            moduleLanguageStrings.Add
            (
                TechnologyAllAnalyzerCreatorOwnerName,
                new Dictionary<string, string>
                {
                    { strEnUs, "Creator-Owner" },
                    { strEnGb, "Creator-Owner" },
                    { strDeDe, "Ersteller-Besitzer" },
                }
            );
            // Analyzer texts are grouped under identifiers ending in Name, Description and
            // Explanation. These hold a short label, a sentence on what is checked, and a sentence
            // on the change proposed. This description has no numbered slots, so its wording can
            // be shown as stored, with no values to fill in.
            moduleLanguageStrings.Add
            (
                TechnologyAllAnalyzerCreatorOwnerDescription,
                new Dictionary<string, string>
                {
                    { strEnUs, "Remove Creator-Owner permissions." },
                    { strEnGb, "Remove Creator-Owner permissions." },
                    { strDeDe, "Entferne Ersteller-Besitzer-Berechtigungen." },
                }
            );
            // Dictionary values need not be unique, so this explanation may hold the same wording
            // as the description just above; only the int identifier has to differ. Each Add
            // receives its own inner dictionary, so editing one of the two texts leaves the other
            // unchanged.
            moduleLanguageStrings.Add
            (
                TechnologyAllAnalyzerCreatorOwnerExplanation,
                new Dictionary<string, string>
                {
                    { strEnUs, "Remove Creator-Owner permissions." },
                    { strEnGb, "Remove Creator-Owner permissions." },
                    { strDeDe, "Entferne Ersteller-Besitzer-Berechtigungen." },
                }
            );
                      
            // The owner group keeps the Name, Description, Explanation order of the group above.
            // Some entries end their initializer list with a comma and others do not; C# accepts
            // both, and the stored contents are the same either way.
            moduleLanguageStrings.Add
            (
                TechnologyAllAnalyzerOwnerAccountReferenceName, 
                new Dictionary<string, string>
                {
                    { strEnUs, "Permitted Owners" },
                    { strEnGb, "Permitted Owners" },
                    { strDeDe, "Erlaubte Besitzer" }
                }
            );
            // The three cultures are stored independently, so the two English entries can be
            // edited separately even when, as here, they hold the same text. The table itself
            // holds no link between one culture's wording and another's.
            moduleLanguageStrings.Add
            (
                TechnologyAllAnalyzerOwnerAccountReferenceDescription,
                new Dictionary<string, string>
                {
                    { strEnUs, "Permitted owner analysis" },
                    { strEnGb, "Permitted owner analysis" },
                    { strDeDe, "Erlaubte Besitzer Analyse" }
                }
            );
            // There are two numbered slots. By the wording, {0} is the current owner and {1} the
            // owner to be set. With the values A and B in that order, the en-US text reads 'Change
            // owner from A to B.'. The German text uses the same indices in the same order, so one
            // argument list serves all three cultures.
            moduleLanguageStrings.Add
            (
                TechnologyAllAnalyzerOwnerAccountReferenceExplanation,
                new Dictionary<string, string>
                {
                    { strEnUs, "Change owner from {0} to {1}." },
                    { strEnGb, "Change owner from {0} to {1}." },
                    { strDeDe, "Ändere Besitzer von {0} in {1}." }
                }
            );

            // The redundant-permission texts start here with the name label. The longer
            // explanations, which name the right and the group through extra slots, come further
            // down under identifiers that share the RedundantPermissions stem and add a Detailed
            // part.
            moduleLanguageStrings.Add
            (
                TechnologyAllAnalyzerRedundantPermissionsName,
                new Dictionary<string, string>
                {
                    { strEnUs, "Redundant access rights" },
                    { strEnGb, "Redundant access rights" },
                    { strDeDe, "Redundante Zugriffsrechte" }
                }
            );
            // Like the other descriptions, this one is a full sentence with no slots. The account
            // it concerns is named only in the explanation that follows, through {0}.
            moduleLanguageStrings.Add
            (
                TechnologyAllAnalyzerRedundantPermissionsDescription,
                new Dictionary<string, string>
                {
                    { strEnUs, "Detect and analyze redundant access rights for accounts." },
                    { strEnGb, "Detect and analyze redundant access rights for accounts." },
                    { strDeDe, "Erkenne und analysiere redundante Zugriffsrechte für Konten." }
                }
            );
            // {0} is the only slot and holds the account. For an account named X, the en-US text
            // becomes 'Remove redundant access rights for account X.'. The German text also uses
            // {0} once, so the same single argument fills every culture.
            moduleLanguageStrings.Add
            (
                TechnologyAllAnalyzerRedundantPermissionsExplanation,
                new Dictionary<string, string>
                {
                    { strEnUs, "Remove redundant access rights for account {0}." },
                    { strEnGb, "Remove redundant access rights for account {0}." },
                    { strDeDe, "Entferne redundante Zugriffsrechte für das Konto {0}." }
                }
            );

            //ChangePermissionAnalyzer
            moduleLanguageStrings.Add
            (
                TechnologyFsAnalyzerRestrictedModifyName,
                new Dictionary<string, string>
                {
                    { strEnUs, "Change permissions analysis" },
                    { strEnGb, "Change permissions analysis" },
                    { strDeDe, "Ändern-Berechtigungsanalyse" },
                }
            );

            // The en-GB wording differs from en-US only in the spelling 'standardisation'.
            // Spelling differences like this are why the two English tags keep separate entries,
            // even though most of their strings are identical.
            moduleLanguageStrings.Add
            (
                TechnologyFsAnalyzerRestrictedModifyDescription,
                new Dictionary<string, string>
                {
                    { strEnUs, "Analysis of change permissions and standardization for reduced change permissions" },
                    { strEnGb, "Analysis of change permissions and standardisation for reduced change permissions" },
                    { strDeDe, "Analyse der Ändern-Berechtigungen und Vereinheitlichung auf reduzierte Ändernberechtigungen" },
                }
            );

            // This explanation has no slots, so the same sentence results for every finding it is
            // used with. The explanations above, by contrast, name an account through {0}.
            moduleLanguageStrings.Add
            (
                TechnologyFsAnalyzerRestrictedModifyExplanation, 
                new Dictionary<string, string>
                {
                    { strEnUs, "Reduce change permissions to standard." },
                    { strEnGb, "Reduce change permissions to standard." },
                    { strDeDe, "Ändern-Berechtigungen auf Standard reduzieren." },
                }
            );
            #endregion

            #region TechnologyAllAnalyzerUnresolvedAccountReference

            // Each culture's text is stored as given. The table does not check that the three
            // wordings agree in meaning, so keeping them in step is left to whoever edits an
            // entry.
            moduleLanguageStrings.Add
            (
                TechnologyAllAnalyzerUnresolvedAccountReferenceName,
                new Dictionary<string, string>
                {
                    { strEnUs, "Unresolved Account References" },
                    { strEnGb, "Unresolved Account References" },
                    { strDeDe, "Verwaiste Kontoreferenzen" },
                }
            );

            // This description has no slots; the account under test is not part of the text. That
            // is why the explanation that follows needs {0} to name the unresolved reference.
            moduleLanguageStrings.Add
            (
                TechnologyAllAnalyzerUnresolvedAccountReferenceDescription,
                new Dictionary<string, string>
                {
                    { strEnUs, "For all access permissions, check whether the authorized account still exists." },
                    { strEnGb, "For all access permissions, check whether the authorized account still exists." },
                    { strDeDe, "Prüfe bei allen Zugriffsberechtigungen, ob das berechtigte Konto noch existiert." },
                }
            );

            // {0} holds the account reference that could not be resolved. For example, an
            // identifier string S gives 'Remove unresolvable account reference S.' in en-US.
            moduleLanguageStrings.Add
            (
                TechnologyAllAnalyzerUnresolvedAccountReferenceExplanation,
                new Dictionary<string, string>
                {
                    { strEnUs, "Remove unresolvable account reference {0}." },
                    { strEnGb, "Remove unresolvable account reference {0}." },
                    { strDeDe, "Entferne verwaiste Konto-Reference {0}." },
                }
            );

            // Identifiers containing Hint hold texts that report what was found, rather than the
            // change to make. Here {0} receives the security identifier that could not be
            // resolved, so a value S gives 'Found unresolvable SID S.'. The German text puts the
            // same slot at its end.
            moduleLanguageStrings.Add
            (
                TechnologyAllAnalyzerHintUnresolvedAccountReferenceExplanation,
                new Dictionary<string, string>
                {
                    { strEnUs, "Found unresolvable SID {0}." },
                    { strEnGb, "Found unresolvable SID {0}." },
                    { strDeDe, "Gefundene verwaiste SID {0}." },
                }
            );
            // This hint has no slots. The message is fixed because it reports a condition of the
            // share itself, namely that its rights come from the parent folder, rather than
            // anything about a particular account.
            moduleLanguageStrings.Add
            (
                TechnologyAllAnalyzerHintInheritedShareExplanation,
                new Dictionary<string, string>
                {
                    { strEnUs, "Share is inherited from its parent, therefore CARO can't change anything on the share itself." },
                    { strEnGb, "Share is inherited from its parent, therefore CARO can't change anything on the share itself." },
                    { strDeDe, "Die Freigabe erbt vom darüberliegendem Verzeichnis, CARO kann die Berechtigungen nicht ändern." },
                }
            );
            // This fixed hint belongs to the Creator-Owner texts at the start of the constructor;
            // the name, description and explanation there have no slots either.
            moduleLanguageStrings.Add
            (
                TechnologyAllAnalyzerHintCreatorOwnerExplanation, 
                new Dictionary<string, string>
                {
                    { strEnUs, "Found Creator-Owner permissions." },
                    { strEnGb, "Found Creator-Owner permissions." },
                    { strDeDe, "Gefundene Ersteller-Besitzer-Berechtigungen." }
                }
            );
            // The slot layout matches the owner explanation earlier: {0} is the old owner
            // identifier and {1} the new one, in that order in every culture. Both texts can
            // therefore be filled from the same two values.
            moduleLanguageStrings.Add
            (
                TechnologyAllAnalyzerHintOwnerAccountReferenceExplanation,
                new Dictionary<string, string>
                {
                    { strEnUs, "Found change Owner-SID from {0} to {1}." },
                    { strEnGb, "Found change Owner-SID from {0} to {1}." },
                    { strDeDe, "Gefundene Änderung der Besitzer-SID von {0} in {1}." }
                }
            );

            #endregion

            #region EnumerationScanner

            // Scanner messages are written one entry per line. The single-line form builds the
            // same Add call and inner dictionary as the multi-line form above. {0} receives the
            // error detail after the colon; a detail D gives 'Error while retrieving sub-items:
            // D.', with the final period supplied by the text.
            moduleLanguageStrings.Add(TechnologyAllScannerErrorReadingChildren, new Dictionary<string, string> { { strEnUs, "Error while retrieving sub-items: {0}." }, { strEnGb, "Error while retrieving sub-items: {0}." }, { strDeDe, "Fehler beim Lesen von Unter-Elementen: {0}." } });
            // This message has the same shape as the one above, but covers a failure while reading
            // one item's own information rather than its children. {0} again receives the detail.
            moduleLanguageStrings.Add(TechnologyAllScannerErrorReadingObject, new Dictionary<string, string> { { strEnUs, "Error while retrieving item information: {0}." }, { strEnGb, "Error while retrieving item information: {0}." }, { strDeDe, "Fehler beim Lesen der Element-Informationen: {0}." } });
            // Two skip reasons share the 'Ignored - ' prefix: this one for an item on the
            // configured skip list, the next for an item beyond the configured depth. Neither has
            // a slot, so the item itself is not named in the text.
            moduleLanguageStrings.Add(TechnologyAllScannerIgnoreObjectBlacklist, new Dictionary<string, string> { { strEnUs, "Ignored - member of skip-list." }, { strEnGb, "Ignored - member of skip-list." }, { strDeDe, "Ignoriert - Element in der Liste der zu überspringenden Elemente." } });
            moduleLanguageStrings.Add(TechnologyAllScannerIgnoreObjectScanDepth, new Dictionary<string, string> { { strEnUs, "Ignored - maximum scan depth exceeded." }, { strEnGb, "Ignored - maximum scan depth exceeded." }, { strDeDe, "Ignoriert - maximale Scantiefe überschritten." } });
            // There are two slots, in order: {0} is what the credential was used for and {1} is
            // the error detail. Values E and D give 'Error while using credential for E: D.' in
            // en-US, and German keeps the same order.
            moduleLanguageStrings.Add(TechnologyAllScannerErrorUsingCredential, new Dictionary<string, string> { { strEnUs, "Error while using credential for {0}: {1}." }, { strEnGb, "Error while using credential for {0}: {1}." }, { strDeDe, "Fehler bei der Verwendung der Zugangsdaten für {0}: {1}." } });
            // This text has no slots. It points to the configuration of the system entry point
            // instead of naming the credential, so it reads the same for every entry point.
            moduleLanguageStrings.Add(TechnologyAllScannerErrorCredentialDoesNotExist, new Dictionary<string, string> { { strEnUs, "The configured credential does not exist. Please check the configuration for the system entry point." }, { strEnGb, "The configured credential does not exist. Please check the configuration for the system entry point." }, { strDeDe, "Die konfigurierten Zugangsdaten existieren nicht. Bitte prüfen Sie die Konfiguration für den System-Einstiegspunkt." } });
            // {0} receives the detail of the failed object query and is placed directly after the
            // colon and space.
            moduleLanguageStrings.Add(TechnologyAllScannerErrorQueryingObjects, new Dictionary<string, string> { { strEnUs, "Querying the objects failed: {0}" }, { strEnGb, "Querying the objects failed: {0}" }, { strDeDe, "Die Abfrage der Objekte ist fehlgeschlagen: {0}" } });

            #endregion

            #region ModificationExecutions

            // There are four slots, in order: {0} the action, {1} the object, {2} the error
            // message and {3} the error code. With the values 'Delete', F, M and 5, the en-US text
            // contains "action 'Delete' on object 'F' ... M (Error code = 5)". The single quotes
            // around {0} and {1} are literal characters, so the values appear quoted without being
            // quoted beforehand.
            moduleLanguageStrings.Add(TechnologyAllModifyErrorFailed, new Dictionary<string, string> { { strEnUs, "The modify action '{0}' on object '{1}' lead to an error: {2} (Error code = {3})." }, { strEnGb, "The modify action '{0}' on object '{1}' lead to an error: {2} (Error code = {3})." }, { strDeDe, "Die Ausführung der Aktion '{0}' auf dem Objekt '{1}' ist fehlgeschlagen: {2} (Fehlernummer = {3})." } });
            // This warning uses the same four slots in the same order as the error text above, so
            // both can be filled from one argument list. Only the surrounding words and the 'Code'
            // label differ.
            moduleLanguageStrings.Add(TechnologyAllModifyWarningFailed, new Dictionary<string, string> { { strEnUs, "The modify action '{0}' on object '{1}' was not performed: {2} (Code = {3})." }, { strEnGb, "The modify action '{0}' on object '{1}' was not performed: {2} (Code = {3})." }, { strDeDe, "Die Ausführung der Aktion '{0}' auf dem Objekt '{1}' wurde nicht ausgeführt: {2} (Nummer = {3})." } });
            // Task, sequence, start and finish texts come in Name and Description pairs. The task
            // and sequence descriptions hold the same wording under different identifiers, which
            // is allowed because only keys must be unique.
            moduleLanguageStrings.Add(TechnologyAllModifyTaskName, new Dictionary<string, string> { { strEnUs, "Modifications" }, { strEnGb, "Modifications" }, { strDeDe, "Änderungen" } });
            moduleLanguageStrings.Add(TechnologyAllModifyTaskDescription, new Dictionary<string, string> { { strEnUs, "The configured modifications on the selected resources are in progress." }, { strEnGb, "The configured modifications on the selected resources are in progress." }, { strDeDe, "Die konfigurierten Änderungen auf den ausgewählten Ressourcen ausführen." } });
            // The sequence name uses a verb form ('Executing modifications') while the task name
            // above is a plain noun. The two labels are independent entries and can be changed
            // without affecting each other.
            moduleLanguageStrings.Add(TechnologyAllModifySequenceName, new Dictionary<string, string> { { strEnUs, "Executing modifications" }, { strEnGb, "Executing modifications" }, { strDeDe, "Änderungen durchführen" } });
            moduleLanguageStrings.Add(TechnologyAllModifySequenceDescription, new Dictionary<string, string> { { strEnUs, "The configured modifications on the selected resources are in progress." }, { strEnGb, "The configured modifications on the selected resources are in progress." }, { strDeDe, "Die konfigurierten Änderungen auf den ausgewählten Ressourcen ausführen." } });
            // The start and finish steps each have a name and a description. The start description
            // says the user comment is stored and the modification is marked as executing; the
            // finish description says the overall result is calculated and the modification is
            // marked as finished.
            moduleLanguageStrings.Add(TechnologyAllModifyStartName, new Dictionary<string, string> { { strEnUs, "Prepare modifications" }, { strEnGb, "Prepare modifications" }, { strDeDe, "Änderungen vorbereiten" } });
            // Each backslash-quote pair is a C# escape that stores a plain double quote, so the
            // stored text shows the state name between quote marks. The German entry uses the same
            // escapes around its own state name.
            moduleLanguageStrings.Add(TechnologyAllModifyStartDescription, new Dictionary<string, string> { { strEnUs, "Store user comment and mark the modification as \"Executing\"." }, { strEnGb, "Store user comment and mark the modification as \"Executing\"." }, { strDeDe, "Speichern des Benutzerkommentars und markiere die Änderung als \"In Ausführung\"." } });
            moduleLanguageStrings.Add(TechnologyAllModifyFinishName, new Dictionary<string, string> { { strEnUs, "Finish modification" }, { strEnGb, "Finish modification" }, { strDeDe, "Änderung abschließen" } });
            // The finish description wraps its state name in escaped quotes, as the start
            // description does. The English and German state names differ, so each culture shows
            // its own word inside the quotes.
            moduleLanguageStrings.Add(TechnologyAllModifyFinishDescription, new Dictionary<string, string> { { strEnUs, "Calculate the overall result and mark the modification as \"Finished\"." }, { strEnGb, "Calculate the overall result and mark the modification as \"Finished\"." }, { strDeDe, "Berechnung des Gesamtergebnisses und markiere die Änderung als \"Abgeschlossen\"." } });

            #endregion

            #region ServiceStatusTexts

            moduleLanguageStrings.Add(TechnologyAllStatusScannerExecution, new Dictionary<string, string> { { strEnUs, "{0} resource(s) scanned. Last resource: {2}" }, { strEnGb, "{0} resource(s) scanned. Last resource: {2}" }, { strDeDe, "{0} Ressourcen eingelesen. Letzte Ressource: {2}" } });
            // There are three slots. By the wording, {0} is the scanned entry point, {1} the
            // finish time and {2} the resource count, and the German text keeps this order. The
            // time appears exactly as inserted; the text adds no date format of its own.
            moduleLanguageStrings.Add(TechnologyAllStatusScannerFinished, new Dictionary<string, string> { { strEnUs, "Scan for {0} finished at {1} with {2} resources." }, { strEnGb, "Scan for {0} finished at {1} with {2} resources." }, { strDeDe, "Scan für {0} um {1} beendet mit {2} Ressourcen." } });
            // Status texts without slots end with a space and three periods. The same ' ...'
            // ending appears in all three cultures for the in-progress steps that follow.
            moduleLanguageStrings.Add(TechnologyAllStatusScannerCalculatingNestedSet, new Dictionary<string, string> { { strEnUs, "Calculating resource hierarchy ..." }, { strEnGb, "Calculating resource hierarchy ..." }, { strDeDe, "Berechnung der Ressourcen-Hierarchie ..." } });
            moduleLanguageStrings.Add(TechnologyAllStatusScannerCalculatingAclFlags, new Dictionary<string, string> { { strEnUs, "Calculating access control list anomalies ..." }, { strEnGb, "Calculating access control list anomalies ..." }, { strDeDe, "Berechnung der Zugriffslisten-Anomalien ..." } });
            moduleLanguageStrings.Add(TechnologyAllStatusScannerPublishing, new Dictionary<string, string> { { strEnUs, "Publishing resources ..." }, { strEnGb, "Publishing resources ..." }, { strDeDe, "Veröffentlichung der Ressourcen ..." } });
            // The percent sign after {0} is literal text, so a value of 42 gives 'Importing
            // resources ... (42% finished)'. The text does no scaling, so the slot must already
            // hold the percentage and not a fraction such as 0.42.
            moduleLanguageStrings.Add(TechnologyAllStatusScannerImportingResources, new Dictionary<string, string> { { strEnUs, "Importing resources ... ({0}% finished)" }, { strEnGb, "Importing resources ... ({0}% finished)" }, { strDeDe, "Importieren der Ressourcen ... ({0}% fertig)" } });
            // The rescan has a title and a description. The German title describes updating the
            // data state rather than translating 'Scan-Update' word for word; both are stored as
            // given.
            moduleLanguageStrings.Add(TechnologyAllStatusScannerRescanTitle, new Dictionary<string, string> { { strEnUs, "Scan-Update" }, { strEnGb, "Scan-Update" }, { strDeDe, "Aktualisierung des Datenstands" } });
            // This description has no slots. The resources concerned are those changed since the
            // earlier scan, according to the wording in all three cultures.
            moduleLanguageStrings.Add(TechnologyAllStatusScannerRescanDescription, new Dictionary<string, string> { { strEnUs, "Updates all modified resources of the resource scan" }, { strEnGb, "Updates all modified resources of the resource scan" }, { strDeDe, "Aktualisiert alle veränderten Ressourcen des Datenstands" } });
            // This text differs from the single-scan finish text only in that {0} is a number of
            // entry points rather than one entry point. With 3, a time T and 1200, the en-US text
            // reads 'Scan for 3 entry points finished at T with 1200 resources.'.
            moduleLanguageStrings.Add(TechnologyAllStatusScannerFinishedSummary, new Dictionary<string, string> { { strEnUs, "Scan for {0} entry points finished at {1} with {2} resources." }, { strEnGb, "Scan for {0} entry points finished at {1} with {2} resources." }, { strDeDe, "Scan für {0} Einstiegspunkte um {1} beendet mit {2} Ressourcen." } });
            // {0} is the number of resources that match the configured criteria. The '(s)' suffix
            // in English lets one wording serve both singular and plural counts.
            moduleLanguageStrings.Add(TechnologyAllStatusScannerQuery, new Dictionary<string, string> { { strEnUs, "{0} resource(s) found for the scan that match the configured criteria." }, { strEnGb, "{0} resource(s) found for the scan that match the configured criteria." }, { strDeDe, "{0} Ressourcen für den Scan gefunden, die den konfigurierten Kriterien entsprechen." } });
            // There are four slots: the analysed count, the total, the number of saved results and
            // a trailing value in parentheses. Values 10, 50, 3 and S give '10 of 50 object(s)
            // analyzed. 3 results saved (S).'.
            moduleLanguageStrings.Add(TechnologyAllStatusAnalysisExecution, new Dictionary<string, string> { { strEnUs, "{0} of {1} object(s) analyzed. {2} results saved ({3})." }, { strEnGb, "{0} of {1} object(s) analyzed. {2} results saved ({3})." }, { strDeDe, "{0} von {1} Objekten analysiert. {2} Ergebnisse gespeichert ({3})." } });
            // The final tally has two slots, {0} analysed objects and {1} saved results, in the
            // same order as the running status above.
            moduleLanguageStrings.Add(TechnologyAllStatusAnalysisFinished, new Dictionary<string, string> { { strEnUs, "{0} objects analyzed and {1} results saved." }, { strEnGb, "{0} objects analyzed and {1} results saved." }, { strDeDe, "{0} Objekte wurden analysiert und {1} Ergebnisse gespeichert." } });
            // The account scanner status has two slots, {0} analysed and {1} total, so 25 and 100
            // give '25 of 100 account(s) analyzed.'. The finished text that follows keeps only the
            // analysed count.
            moduleLanguageStrings.Add(TechnologyAllStatusScannerAccountsExecution, new Dictionary<string, string> { { strEnUs, "{0} of {1} account(s) analyzed." }, { strEnGb, "{0} of {1} account(s) analyzed." }, { strDeDe, "{0} von {1} Konten wurden analysiert." } });
            moduleLanguageStrings.Add(TechnologyAllStatusScannerAccountsFinished, new Dictionary<string, string> { { strEnUs, "{0} accounts analyzed." }, { strEnGb, "{0} accounts analyzed." }, { strDeDe, "{0} Konten wurden analysiert." } });
            // There are seven slots in a fixed order: {0} percent of issues solved, {1} and {2}
            // solved and selected issue counts, {3} percent of changes processed, {4} and {5}
            // processed and needed change counts, and {6} errors. With 2 of 4 issues and 3 of 12
            // changes done and no errors, the values are 50, 2, 4, 25, 3, 12, 0. The text does not
            // derive percentages from counts, so both must be supplied.
            moduleLanguageStrings.Add(TechnologyAllStatusModificationExecution, new Dictionary<string, string> { { strEnUs, "{0}% of the selected issues have been solved ({1} of {2} issue(s)). {3}% of the necessary changes have been processed ({4} of {5} change(s)). {6} error(s) occured." }, { strEnGb, "{0}% of the selected issues have been solved ({1} of {2} issue(s)). {3}% of the necessary changes have been processed ({4} of {5} change(s)). {6} error(s) occured." }, { strDeDe, "{0}% der gewählten Probleme sind behoben ({1} von {2} Problem(e)). {3}% der dafür nötigen Änderungen wurden ausgeführt ({4} von {5} Änderung(en)). {6} Fehler aufgetreten." } });
            // There are three slots: done count, total and percentage. For example, 5, 20 and 25
            // give '(5 of 20 / 25%)', with the percent sign supplied by the text.
            moduleLanguageStrings.Add(TechnologyAllStatusReviewExecution, new Dictionary<string, string> { { strEnUs, "Applying review systems on analysis results ...  ({0} of {1} / {2}%)" }, { strEnGb, "Applying review systems on analysis results ...  ({0} of {1} / {2}%)" }, { strDeDe, "Bewertungssysteme werden angewendet ...  ({0} von {1} / {2}%)" } });
            // There are two slots: {0} is the number of review systems and {1} the number of
            // analysis results they selected. German keeps the same order.
            moduleLanguageStrings.Add(TechnologyAllStatusReviewFinished, new Dictionary<string, string> { { strEnUs, "{0} review system(s) selected {1} on analysis result(s) for modification." }, { strEnGb, "{0} review system(s) selected {1} on analysis result(s) for modification." }, { strDeDe, "{0} Bewertungssystem(e) wählte(n) {1} Analyseergebnisse für die durchzuführenden Änderungen." } });
            // Three prepare-modification states follow, namely running, finished and failed, and
            // none has a slot. The failure text tells the user that the process can be continued
            // by hand, rather than naming a cause.
            moduleLanguageStrings.Add(TechnologyAllStatusPrepareModificationExecution, new Dictionary<string, string> { { strEnUs, "Preparing modification ..." }, { strEnGb, "Preparing modification ..." }, { strDeDe, "Änderungen wird vorbereitet ..." } });
            moduleLanguageStrings.Add(TechnologyAllStatusPrepareModificationFinished, new Dictionary<string, string> { { strEnUs, "Modification prepared and ready for execution." }, { strEnGb, "Modification prepared and ready for execution." }, { strDeDe, "Änderungen sind vorbereitet und fertig für die Ausführung." } });
            moduleLanguageStrings.Add(TechnologyAllStatusPrepareModificationFailed, new Dictionary<string, string> { { strEnUs, "Failed to prepare the modification. You can continue the process manually." }, { strEnGb, "Failed to prepare the modification. You can continue the process manually." }, { strDeDe, "Die Vorbereitung der Änderungen ist fehlgeschlagen. Sie können den Prozess manuell fortsetzen." } });
            // These are the name and description for the report step. The status texts that follow
            // cover its phases in the order calculating data, generating, saving and finished,
            // followed by two failure texts.
            moduleLanguageStrings.Add(TechnologyAllReportGeneratorName, new Dictionary<string, string> { { strEnUs, "Report generation" }, { strEnGb, "Report generation" }, { strDeDe, "Report-Erzeugung" } });
            moduleLanguageStrings.Add(TechnologyAllReportGeneratorDescription, new Dictionary<string, string> { { strEnUs, "Generates the report for the selected data." }, { strEnGb, "Generates the report for the selected data." }, { strDeDe, "Erzeugt den Report für die gewählten Daten." } });
            moduleLanguageStrings.Add(TechnologyAllStatusReportGeneratorCalculatingData, new Dictionary<string, string> { { strEnUs, "Calculating report data ..." }, { strEnGb, "Calculating report data ..." }, { strDeDe, "Report-Daten berechnen ..." } });
            // Generating and saving each have their own status text, so the two phases can be told
            // apart in progress output; neither has a slot.
            moduleLanguageStrings.Add(TechnologyAllStatusReportGeneratorGeneratingDocument, new Dictionary<string, string> { { strEnUs, "Generating report ..." }, { strEnGb, "Generating report ..." }, { strDeDe, "Report erzeugen ..." } });
            moduleLanguageStrings.Add(TechnologyAllStatusReportGeneratorSavingDocument, new Dictionary<string, string> { { strEnUs, "Saving report ..." }, { strEnGb, "Saving report ..." }, { strDeDe, "Report speichern ..." } });
            moduleLanguageStrings.Add(TechnologyAllStatusReportGeneratorFinished, new Dictionary<string, string> { { strEnUs, "Report generated." }, { strEnGb, "Report generated." }, { strDeDe, "Report erzeugt." } });
            // There are two failure variants. This one has no slot and covers the case of no data;
            // the next one carries the failure detail in {0}.
            moduleLanguageStrings.Add(TechnologyAllStatusReportGeneratorFailedNoData, new Dictionary<string, string> { { strEnUs, "Report generation failed: no data available." }, { strEnGb, "Report generation failed: no data available." }, { strDeDe, "Report konnte nicht erzeugt werden: Es wurden keine Daten gefunden." } });
            // {0} receives the failure detail after the colon. No final period follows the slot,
            // so the inserted detail ends the message.
            moduleLanguageStrings.Add(TechnologyAllStatusReportGeneratorFailedException, new Dictionary<string, string> { { strEnUs, "Report generation failed: {0}" }, { strEnGb, "Report generation failed: {0}" }, { strDeDe, "Report konnte nicht erzeugt werden: {0}" } });

            #endregion

            #region AccessRightDescription

            // These are category labels for access rights, stored as plain labels without slots.
            // The ampersand in 'Read & Execute' is an ordinary character in a C# string and needs
            // no escaping.
            moduleLanguageStrings.Add(TechnologyAllAccessRightCategoryFullControlName, new Dictionary<string, string> { { strEnUs, "Full Control" }, { strEnGb, "Full Control" }, { strDeDe, "Vollzugriff" } });
            moduleLanguageStrings.Add(TechnologyAllAccessRightCategoryModifyName, new Dictionary<string, string> { { strEnUs, "Modify" }, { strEnGb, "Modify" }, { strDeDe, "Ändern" } });
            moduleLanguageStrings.Add(TechnologyAllAccessRightCategoryReadAndExecuteName, new Dictionary<string, string> { { strEnUs, "Read & Execute" }, { strEnGb, "Read & Execute" }, { strDeDe, "Lesen & Ausführen" } });
            moduleLanguageStrings.Add(TechnologyAllAccessRightCategoryReadOnlyName, new Dictionary<string, string> { { strEnUs, "Read" }, { strEnGb, "Read" }, { strDeDe, "Lesen" } });
            moduleLanguageStrings.Add(TechnologyAllAccessRightCategoryWriteOnlyName, new Dictionary<string, string> { { strEnUs, "Write" }, { strEnGb, "Write" }, { strDeDe, "Schreiben" } });
            // This German label is the same wording that the content-list hint further down quotes
            // in brackets. Changing one without the other leaves the bracketed name out of line
            // with this label.
            moduleLanguageStrings.Add(TechnologyAllAccessRightCategoryListName, new Dictionary<string, string> { { strEnUs, "List Directory" }, { strEnGb, "List Directory" }, { strDeDe, "Ordnerinhalt anzeigen" } });
            moduleLanguageStrings.Add(TechnologyAllAccessRightCategorySpecialName, new Dictionary<string, string> { { strEnUs, "Special" }, { strEnGb, "Special" }, { strDeDe, "Spezial" } });
            // The German label 'Eingeschränktes Ändern' is the name quoted in brackets by the
            // deny-list hint further down. Edit both together so the quoted right still matches
            // its label.
            moduleLanguageStrings.Add(TechnologyAllAccessRightCategoryRestrictedModifyName, new Dictionary<string, string> { { strEnUs, "Restricted Modify" }, { strEnGb, "Restricted Modify" }, { strDeDe, "Eingeschränktes Ändern" } });
            moduleLanguageStrings.Add(TechnologyAllAccessRightCategoryRestrictedListName, new Dictionary<string, string> { { strEnUs, "Restricted List" }, { strEnGb, "Restricted List" }, { strDeDe, "Eingeschränktes Auflisten" } });
            // Labels with the Ad prefix start here: first combined categories of directory rights,
            // then single rights in the entries that follow. Like the file categories above, they
            // carry no slots.
            moduleLanguageStrings.Add(TechnologyAdAccessRightCategoryReadWritePropertyName, new Dictionary<string, string> { { strEnUs, "Read and write properties" }, { strEnGb, "Read and write properties" }, { strDeDe, "Eigenschaften lesen und schreiben" } });
            moduleLanguageStrings.Add(TechnologyAdAccessRightCategoryReadWritePropertyExtentedName, new Dictionary<string, string> { { strEnUs, "Read and write properties extended" }, { strEnGb, "Read and write property extended" }, { strDeDe, "Eigenschaft lesen und schreiben, erweitert" } });
            moduleLanguageStrings.Add(TechnologyAdAccessRightCategoryCreateDeleteChildElementsName, new Dictionary<string, string> { { strEnUs, "Create and delete child elements" }, { strEnGb, "Create and delete child elements" }, { strDeDe, "Erzeugen und Löschen von Unterelementen" } });
            moduleLanguageStrings.Add(TechnologyAdAccessRightCategoryCreateDeleteListChildElementsName, new Dictionary<string, string> { { strEnUs, "Create, delete and list child elements" }, { strEnGb, "Create, delete and list child elements" }, { strDeDe, "Erzeugen, Löschen und Auflisten von Unterelementen" } });
            moduleLanguageStrings.Add(TechnologyAdAccessRightCategoryReadControlAndPropertyName, new Dictionary<string, string> { { strEnUs, "Read security descriptor and properties" }, { strEnGb, "Read security descriptor and properties" }, { strDeDe, "Security Descriptor und Eigenschaften lesen" } });
            // Single-right labels follow, one per identifier. The German forms mix infinitive and
            // imperative phrasing, and each is stored exactly as written.
            moduleLanguageStrings.Add(TechnologyAdAccessRightDeleteTreeName, new Dictionary<string, string> { { strEnUs, "Delete Tree" }, { strEnGb, "Delete Tree" }, { strDeDe, "Baum löschen" } });
            moduleLanguageStrings.Add(TechnologyAdAccessRightListObjectName, new Dictionary<string, string> { { strEnUs, "List Object" }, { strEnGb, "List Object" }, { strDeDe, "Objekte auflisten" } });
            moduleLanguageStrings.Add(TechnologyAdAccessRightExtendedRightName, new Dictionary<string, string> { { strEnUs, "Extended Right" }, { strEnGb, "Extended Right" }, { strDeDe, "Erweitertes Recht" } });
            moduleLanguageStrings.Add(TechnologyAdAccessRightRightDeleteName, new Dictionary<string, string> { { strEnUs, "Right Delete" }, { strEnGb, "Rights Delete" }, { strDeDe, "Löschen Recht" } });
            moduleLanguageStrings.Add(TechnologyAdAccessRightReadControlName, new Dictionary<string, string> { { strEnUs, "Read Control" }, { strEnGb, "Read Control" }, { strDeDe, "Lesen Control" } });
            moduleLanguageStrings.Add(TechnologyAdAccessRightWriteDACLName, new Dictionary<string, string> { { strEnUs, "Write DACL" }, { strEnGb, "Write DACL" }, { strDeDe, " Schreiben DACL" } });
            moduleLanguageStrings.Add(TechnologyAdAccessRightWriteOwnerName, new Dictionary<string, string> { { strEnUs, "Write Owner" }, { strEnGb, "Write Owner" }, { strDeDe, "Schreibe Besitzer" } });
            moduleLanguageStrings.Add(TechnologyAdAccessRightSynchronizeName, new Dictionary<string, string> { { strEnUs, "Synchronize" }, { strEnGb, "Synchronize" }, { strDeDe, "Syncronisieren" } });
            // These labels continue the single-right list with system security, child creation and
            // deletion, listing, self, and property read and write. None of them has a slot.
            moduleLanguageStrings.Add(TechnologyAdAccessRightAccessSystemSecurityName, new Dictionary<string, string> { { strEnUs, "Access System Security" }, { strEnGb, "Access System Security" }, { strDeDe, "Zugriff Systemsicherheit" } });
            moduleLanguageStrings.Add(TechnologyAdAccessRightCreateChildName, new Dictionary<string, string> { { strEnUs, "Create Child" }, { strEnGb, "Create Child" }, { strDeDe, "Erzeuge Kindelemente" } });
            moduleLanguageStrings.Add(TechnologyAdAccessRightDeleteChildName, new Dictionary<string, string> { { strEnUs, "Delete Child" }, { strEnGb, "Delete Child" }, { strDeDe, "Lösche Kindelemente" } });
            moduleLanguageStrings.Add(TechnologyAdAccessRightListChildrenName, new Dictionary<string, string> { { strEnUs, "List Sub Elements" }, { strEnGb, "List Sub Elements" }, { strDeDe, "Auflisten von Kindelementen" } });
            moduleLanguageStrings.Add(TechnologyAdAccessRightSelfName, new Dictionary<string, string> { { strEnUs, "Self" }, { strEnGb, "Self" }, { strDeDe, "Selbst" } });
            moduleLanguageStrings.Add(TechnologyAdAccessRightReadPropertyName, new Dictionary<string, string> { { strEnUs, "Read Property" }, { strEnGb, "Read Property" }, { strDeDe, "Eigenschaften lesen" } });
            moduleLanguageStrings.Add(TechnologyAdAccessRightWritePropertyName, new Dictionary<string, string> { { strEnUs, "Write Property" }, { strEnGb, "Write Property" }, { strDeDe, "Eigenschaften schreiben" } });

            #endregion

            #region ModificationActions

            // These are display names for the kinds of modification action, from creating an
            // object through ACL and inheritance changes to running scripts. All are labels
            // without slots.
            moduleLanguageStrings.Add(TechnologyModifyActionCreateObject, new Dictionary<string, string> { { strEnUs, "Create" }, { strEnGb, "Create" }, { strDeDe, "Anlegen" } });
            moduleLanguageStrings.Add(TechnologyModifyActionDeleteObject, new Dictionary<string, string> { { strEnUs, "Delete" }, { strEnGb, "Delete" }, { strDeDe, "Löschen" } });
            moduleLanguageStrings.Add(TechnologyModifyActionMoveObject, new Dictionary<string, string> { { strEnUs, "Move" }, { strEnGb, "Move" }, { strDeDe, "Verschieben" } });
            moduleLanguageStrings.Add(TechnologyModifyActionChangeGroupMembers, new Dictionary<string, string> { { strEnUs, "Change group members" }, { strEnGb, "Change group members" }, { strDeDe, "Gruppenmitglieder ändern" } });
            moduleLanguageStrings.Add(TechnologyModifyActionChangeObjectProperties, new Dictionary<string, string> { { strEnUs, "Change object properties" }, { strEnGb, "Change object properties" }, { strDeDe, "Eigenschaften ändern" } });
            moduleLanguageStrings.Add(TechnologyModifyActionChangeObjectAcl, new Dictionary<string, string> { { strEnUs, "Change access rights" }, { strEnGb, "Change access rights" }, { strDeDe, "Zugriffsberechtigungen ändern" } });
            moduleLanguageStrings.Add(TechnologyModifyActionChangeObjectAclInheritance, new Dictionary<string, string> { { strEnUs, "Change permission inheritance" }, { strEnGb, "Change permisson inheritance" }, { strDeDe, "Vererbung der Zugriffsberechtigungen ändern" } });

            // The two script entries differ only in whether script code or a script is run. They
            // are separate identifiers and can be worded independently.
            moduleLanguageStrings.Add(TechnologyModifyActionExecuteScriptCode, new Dictionary<string, string> { { strEnUs, "Execute script code" }, { strEnGb, "Execute script code" }, { strDeDe, "Skript-Code ausführen" } });
            moduleLanguageStrings.Add(TechnologyModifyActionExecuteScript, new Dictionary<string, string> { { strEnUs, "Execute script" }, { strEnGb, "Execute script" }, { strDeDe, "Skript ausführen" } });

            #endregion

            #region AutoCleanUpRanges

            // The cleanup range labels come in nine Name and Description pairs: one for all issues
            // and eight with an upper bound from 1,000 to 500,000. The numbers are literal text,
            // with a comma as thousands separator in English and a period in German. They do not
            // come from number formatting, so the texts do not follow any bound value held
            // elsewhere.
            moduleLanguageStrings.Add(TechnologyAutoCleanUpAll, new Dictionary<string, string> { { strEnUs, "Cleanup all" }, { strEnGb, "Cleanup all" }, { strDeDe, "Bereinige alles" } });
            moduleLanguageStrings.Add(TechnologyAutoCleanUpAllDescription, new Dictionary<string, string> { { strEnUs, "All found issuses will be reviewed and cleanup automatically" }, { strEnGb, "All found issuses will be reviewed cleanup automatically" }, { strDeDe, "Alle gefundenen Probleme werden automatisch bewertet und bereinigt" } });
            // Each bounded label reads 'Cleanup' followed by the bound, and its description says
            // 'Up to' the same bound. A pair describes one range only when both texts state the
            // same number in all three cultures.
            moduleLanguageStrings.Add(TechnologyAutoCleanUpTop1000, new Dictionary<string, string> { { strEnUs, "Cleanup 1,000" }, { strEnGb, "Cleanup 1,000" }, { strDeDe, "Bereinige 1.000" } });
            moduleLanguageStrings.Add(TechnologyAutoCleanUpTop1000Description, new Dictionary<string, string> { { strEnUs, "Up to 1,000 found issuses will be reviewed and cleanup automatically" }, { strEnGb, "Up to 1,000 found issuses will be reviewed cleanup automatically" }, { strDeDe, "Bis zu 1.000 gefundene Probleme werden automatisch bewertet und bereinigt" } });
            // The bounds rise from pair to pair: 1,000, 5,000, 10,000, 20,000, 50,000, 100,000,
            // 200,000 and 500,000. Each is written out in every culture's own separator style.
            moduleLanguageStrings.Add(TechnologyAutoCleanUpTop5000, new Dictionary<string, string> { { strEnUs, "Cleanup 5,000" }, { strEnGb, "Cleanup 5,000" }, { strDeDe, "Bereinige 5.000" } });
            moduleLanguageStrings.Add(TechnologyAutoCleanUpTop5000Description, new Dictionary<string, string> { { strEnUs, "Up to 5,000 found issuses will be reviewed and cleanup automatically" }, { strEnGb, "Up to 5,000 found issuses will be reviewed cleanup automatically" }, { strDeDe, "Bis zu 5.000 gefundene Probleme werden automatisch bewertet und bereinigt" } });
            moduleLanguageStrings.Add(TechnologyAutoCleanUpTop10000, new Dictionary<string, string> { { strEnUs, "Cleanup 10,000" }, { strEnGb, "Cleanup 10,000" }, { strDeDe, "Bereinige 10.000" } });
            moduleLanguageStrings.Add(TechnologyAutoCleanUpTop10000Description, new Dictionary<string, string> { { strEnUs, "Up to 10,000 found issuses will be reviewed and cleanup automatically" }, { strEnGb, "Up to 10,000 found issuses will be reviewed cleanup automatically" }, { strDeDe, "Bis zu 10.000 gefundene Probleme werden automatisch bewertet und bereinigt" } });
            moduleLanguageStrings.Add(TechnologyAutoCleanUpTop20000, new Dictionary<string, string> { { strEnUs, "Cleanup 20,000" }, { strEnGb, "Cleanup 20,000" }, { strDeDe, "Bereinige 20.000" } });
            moduleLanguageStrings.Add(TechnologyAutoCleanUpTop20000Description, new Dictionary<string, string> { { strEnUs, "Up to 20,000 found issuses will be reviewed and cleanup automatically" }, { strEnGb, "Up to 20,000 found issuses will be reviewed cleanup automatically" }, { strDeDe, "Bis zu 20.000 gefundene Probleme werden automatisch bewertet und bereinigt" } });
            moduleLanguageStrings.Add(TechnologyAutoCleanUpTop50000, new Dictionary<string, string> { { strEnUs, "Cleanup 50,000" }, { strEnGb, "Cleanup 50,000" }, { strDeDe, "Bereinige 50.000" } });
            moduleLanguageStrings.Add(TechnologyAutoCleanUpTop50000Description, new Dictionary<string, string> { { strEnUs, "Up to 50000 found issuses will be reviewed and cleanup automatically" }, { strEnGb, "Up to 50,000 found issuses will be reviewed cleanup automatically" }, { strDeDe, "Bis zu 50.000 gefundene Probleme werden automatisch bewertet und bereinigt" } });
            moduleLanguageStrings.Add(TechnologyAutoCleanUpTop100000, new Dictionary<string, string> { { strEnUs, "Cleanup 100,000" }, { strEnGb, "Cleanup 100,000" }, { strDeDe, "Bereinige 100.000" } });
            moduleLanguageStrings.Add(TechnologyAutoCleanUpTop100000Description, new Dictionary<string, string> { { strEnUs, "Up to 100,000 found issuses will be reviewed and cleanup automatically" }, { strEnGb, "Up to 100,000 found issuses will be reviewed cleanup automatically" }, { strDeDe, "Bis zu 100.000 gefundene Probleme werden automatisch bewertet und bereinigt" } });
            moduleLanguageStrings.Add(TechnologyAutoCleanUpTop200000, new Dictionary<string, string> { { strEnUs, "Cleanup 200,000" }, { strEnGb, "Cleanup 200,000" }, { strDeDe, "Bereinige 200.000" } });
            moduleLanguageStrings.Add(TechnologyAutoCleanUpTop200000Description, new Dictionary<string, string> { { strEnUs, "Up to 200,000 found issuses will be reviewed and cleanup automatically" }, { strEnGb, "Up to 200,000 found issuses will be reviewed cleanup automatically" }, { strDeDe, "Bis zu 200.000 gefundene Probleme werden automatisch bewertet und bereinigt" } });
            // This is the largest bound listed; only the unbounded 'all' option covers more
            // issues.
            moduleLanguageStrings.Add(TechnologyAutoCleanUpTop500000, new Dictionary<string, string> { { strEnUs, "Cleanup 500,000" }, { strEnGb, "Cleanup 500,000" }, { strDeDe, "Bereinige 500.000" } });
            moduleLanguageStrings.Add(TechnologyAutoCleanUpTop500000Description, new Dictionary<string, string> { { strEnUs, "Up to 500,000 found issuses will be reviewed and cleanup automatically" }, { strEnGb, "Up to 500,000 found issuses will be reviewed cleanup automatically" }, { strDeDe, "Bis zu 500.000 gefundene Probleme werden automatisch bewertet und bereinigt" } });
            #endregion

            #region welvanix.modules.admin.directory

            #region TechnologyAdAnalyzerAccountsCleaning

            // These are progress texts for the account calculation, grouped as start, saving,
            // moving, detecting removed accounts, analysing and storing them, then relations.
            // Their order in the table has no effect on how they are looked up.
            moduleLanguageStrings.Add(TechnologyAllAnalyzerAccountsCalculationStart, new Dictionary<string, string> { { strEnUs, "Calculating accounts ..." }, { strEnGb, "Calculating accounts ..." }, { strDeDe, "Berechne Konten ..." } });
            // {0} is the number of saved accounts and {1} the number of calculated ones. For
            // example, 200 and 1000 give '200 of 1000 calculated accounts saved.'.
            moduleLanguageStrings.Add(TechnologyAllAnalyzerAccountsCalculationProgress, new Dictionary<string, string> { { strEnUs, "{0} of {1} calculated accounts saved." }, { strEnGb, "{0} of {1} calculated accounts saved." }, { strDeDe, "{0} von {1} berechneten Konten gespeichert." } });
            // {0} is the number of moved accounts being stored. The English '(s)' form covers one
            // or many, while German uses the plural for any count.
            moduleLanguageStrings.Add(TechnologyAllAnalyzerAccountsStoringMovedAccounts, new Dictionary<string, string> { { strEnUs, "Storing {0} moved account(s) ..." }, { strEnGb, "Storing {0} moved account(s) ..." }, { strDeDe, "Speichere {0} verschobene Konten ..." } });
            moduleLanguageStrings.Add(TechnologyAllAnalyzerAccountsDetectingRemovedAccountsStart, new Dictionary<string, string> { { strEnUs, "Detecting removed accounts ..." }, { strEnGb, "Detecting removed accounts ..." }, { strDeDe, "Erkenne gelöschte Konten ..." } });
            // There are two running totals: {0} accounts calculated and {1} removed accounts
            // detected so far, in the same order in every culture.
            moduleLanguageStrings.Add(TechnologyAllAnalyzerAccountsDetectingRemovedAccountsProgress, new Dictionary<string, string> { { strEnUs, "{0} accounts calculated and {1} removed accounts detected." }, { strEnGb, "{0} accounts calculated and {1} removed accounts detected." }, { strDeDe, "{0} Konten berechnet und {1} gelöschte Konten erkannt." } });
            // {0} counts candidates only. Whether a candidate can no longer be resolved is
            // reported by the analysis texts that follow.
            moduleLanguageStrings.Add(TechnologyAllAnalyzerAccountsDetectingRemovedAccountsResult, new Dictionary<string, string> { { strEnUs, "{0} candidates for removed accounts found." }, { strEnGb, "{0} candidates for removed accounts found" }, { strDeDe, "{0} Kandidaten für gelöschte Konten gefunden." } });
            // The slots appear out of numeric order: {1} is the number of accounts that can no
            // longer be resolved and {0} the percentage of candidates analysed. Values 40 and 12
            // put 12 before the parenthesis and '40%' inside it. Slots are matched by index, not
            // by position, so this order is valid, and it is the same in all three cultures.
            moduleLanguageStrings.Add(TechnologyAllAnalyzerAccountsAnalyzingRemovedAccountsProgress, new Dictionary<string, string> { { strEnUs, "Analyzing removed accounts: {1} account(s) not longer resolvable ({0}% of all candidates analyzed)." }, { strEnGb, "Analyzing removed accounts: {1} account(s) not longer resolvable ({0}% of all candidates analyzed)." }, { strDeDe, "Analysiere gelöschte Konten: {1} Konten nicht mehr auflösbar ({0}% aller Kandidaten analysiert)." } });
            // {0} is the number of removed accounts written as unresolvable. This is the last step
            // of the removed-account texts.
            moduleLanguageStrings.Add(TechnologyAllAnalyzerAccountsAnalyzingRemovedAccountsResult, new Dictionary<string, string> { { strEnUs, "Storing {0} removed account(s) as not longer resolvable." }, { strEnGb, "Storing {0} removed account(s) as not longer resolvable." }, { strDeDe, "Speichere {0} gelöschte Konten als nicht mehr auflösbar." } });
            moduleLanguageStrings.Add(TechnologyAllAnalyzerAccountsCalculateRelations, new Dictionary<string, string> { { strEnUs, "Calculating account relations ..." }, { strEnGb, "Calculating account relations ..." }, { strDeDe, "Berechne Gruppenmitgliedschaften ..." } });
            // This text has no slots; it reports that accounts are being taken over from earlier
            // scans.
            moduleLanguageStrings.Add(TechnologyAllAnalyzerAccountsInheritAccounts, new Dictionary<string, string> { { strEnUs, "Obtaining accounts from previous scans ..." }, { strEnGb, "Obtaining accounts from previous scans ..." }, { strDeDe, "Übernehme Konten von vorherigen Datenständen ..." } });
            // {0} is the number of direct membership relations read and {1} the number of accounts
            // they came from. For example, 5000 and 800 give '5000 direct group membership
            // relation(s) from 800 accounts read.'.
            moduleLanguageStrings.Add(TechnologyAllAnalyzerAccountsRelationReadProgress, new Dictionary<string, string> { { strEnUs, "{0} direct group membership relation(s) from {1} accounts read." }, { strEnGb, "{0} direct group membership relation(s) from {1} accounts read." }, { strDeDe, "{0} direkte Gruppenmitgliedschafts-Beziehung(en) von {1} Konten gelesen." } });
            // {1} is a percentage with a literal percent sign after it, while {0} counts the
            // relations stored so far.
            moduleLanguageStrings.Add(TechnologyAllAnalyzerAccountsRelationSaveProgress, new Dictionary<string, string> { { strEnUs, "{0} group membership relation(s) of all accounts stored ({1}%)." }, { strEnGb, "{0} group membership relation(s) of all accounts stored ({1}%)." }, { strDeDe, "{0} Gruppenmitgliedschafts-Beziehung(en) von allen Konten gespeichert ({1}%)." } });
            // This is the final tally: {0} relations for {1} accounts, in the same order as the
            // reading progress text.
            moduleLanguageStrings.Add(TechnologyAllAnalyzerAccountsRelationSaveResult, new Dictionary<string, string> { { strEnUs, "{0} group membership relation(s) for {1} account(s) stored." }, { strEnGb, "{0} group membership relation(s) for {1} account(s) stored." }, { strDeDe, "{0} Gruppenmitgliedschafts-Beziehung(en) für {1} Konten gespeichert." } });
            #endregion

            #region TechnologyAllAnalyzerUnwantedAccount

            // The unwanted-account texts are a name, a description and an explanation whose {0}
            // names the account to remove.
            moduleLanguageStrings.Add(TechnologyAllAnalyzerUnwantedAccountReferenceName, new Dictionary<string, string> { { strEnUs, "Access rights of unwanted accounts" }, { strEnGb, "Access rights of unwanted accounts" }, { strDeDe, "Zugriffsrechte ungewollter Konten" } });
            moduleLanguageStrings.Add(TechnologyAllAnalyzerUnwantedAccountReferenceDescription, new Dictionary<string, string> { { strEnUs, "For all access permissions, check whether the authorized account is one of the unwanted accounts." }, { strEnGb, "For all access permissions, check whether the authorized account is one of the unwanted accounts." }, { strDeDe, "Prüfe bei allen Zugriffsberechtigungen, ob das berechtigte Konto eines der ungewollten Konten ist." } });
            // There is one slot, the unwanted account; a value U gives 'Remove unwanted account
            // U.'.
            moduleLanguageStrings.Add(TechnologyAllAnalyzerUnwantedAccountReferenceExplanation, new Dictionary<string, string> { { strEnUs, "Remove unwanted account {0}." }, { strEnGb, "Remove unwanted account {0}." }, { strDeDe, "Entferne ungewolltes Konto {0}." } });

            #endregion

            #region TechnologyAllAnalyzerBrokenAclInheritance
            // These are the broken-inheritance texts. The explanation has no slot because the
            // proposed change, enabling inheritance, is the same for every folder found.
            moduleLanguageStrings.Add(TechnologyAllAnalyzerBrokenAclInheritanceName, new Dictionary<string, string> { { strEnUs, "Broken inheritance" }, { strEnGb, "Broken inheritance" }, { strDeDe, "Unterbrochene Vererbung" } });
            moduleLanguageStrings.Add(TechnologyAllAnalyzerBrokenAclInheritanceDescription, new Dictionary<string, string> { { strEnUs, "Searches for folders with disabled permission inheritance of access rights." }, { strEnGb, "Searches for folders with disabled permission inheritance." }, { strDeDe, "Sucht Ordner mit deaktivierter Vererbung." } });
            moduleLanguageStrings.Add(TechnologyAllAnalyzerBrokenAclInheritanceExplanation, new Dictionary<string, string> { { strEnUs, "Enable inheritance." }, { strEnGb, "Enable inheritance." }, { strDeDe, "Vererbung aktivieren." } });
            #endregion

            #region TechnologyAllAnalyzerMinimumPermissions

            // These are the required-rights texts. This group proposes adding rights instead of
            // removing them, and its explanation names the account through {0}.
            moduleLanguageStrings.Add(TechnologyAllAnalyzerMinimumPermissionsName, new Dictionary<string, string> { { strEnUs, "Required access rights" }, { strEnGb, "Required access rights" }, { strDeDe, "Erforderliche Zugriffsrechte" } });
            moduleLanguageStrings.Add(TechnologyAllAnalyzerMinimumPermissionsDescription, new Dictionary<string, string> { { strEnUs, "Guarantee required access rights for accounts." }, { strEnGb, "Guarantee required access rights for accounts." }, { strDeDe, "Sicherstellen, das Konten erforderliche Zugrifssrechte haben." } });
            // {0} is the account that receives the required rights. The German wording places it
            // before the verb, and the same single value fills it.
            moduleLanguageStrings.Add(TechnologyAllAnalyzerMinimumPermissionsExplanation, new Dictionary<string, string> { { strEnUs, "Add required access rights for account {0}." }, { strEnGb, "Add required access rights for account {0}." }, { strDeDe, "Füge die erforderlichen Zugriffsrechte für das Konto {0} hinzu." } });
            #endregion

            #region TechnologyAllAnalyzerDirectUserAccessRight

            // This is the direct user rights group. The detailed explanations below use [{0}] for
            // the right, with literal square brackets, {1} for the account and, in the group
            // variants, {2} for the group.
            moduleLanguageStrings.Add(TechnologyAllAnalyzerDirectUserAccessRightName, new Dictionary<string, string> { { strEnUs, "Direct user access rights" }, { strEnGb, "Direct user access rights" }, { strDeDe, "Direkte Benutzerberechtigungen" } });
            moduleLanguageStrings.Add(TechnologyAllAnalyzerDirectUserAccessRightDescription, new Dictionary<string, string> { { strEnUs, "Detect and analyze direct user access rights." }, { strEnGb, "Detect and analyze direct user access rights." }, { strDeDe, "Erkenne und analysiere direkte Benutzerzugriffsrechte." } });
            moduleLanguageStrings.Add(TechnologyAllAnalyzerDirectUserAccessRightExplanation, new Dictionary<string, string> { { strEnUs, "Remove redundant direct access right for the user account {0}." }, { strEnGb, "Remove redundant direct access right for the user account {0}." }, { strDeDe, "Das direkte redundante Zugriffsrecht des Benutzerkontos {0} wird entfernt." } });
            // The allowed-right case has two slots: a right R and an account A give 'Delete the
            // [R] access right of account A because ...'. The denied variant that follows uses the
            // same slots and adds the word 'denied'.
            moduleLanguageStrings.Add(TechnologyAllAnalyzerDirectUserAccessRightDetailedAllowedUserExplanation, new Dictionary<string, string> { { strEnUs, "Delete the [{0}] access right of account {1} because the account already has an equal or higher access right."}, { strEnGb, "Delete the [{0}] access right of account {1} because the account already has an equal or higher access right."}, { strDeDe, "Das Zugriffsrecht [{0}] des Kontos {1} löschen, da das Konto bereits über ein gleiches oder höherwertiges Zugriffsrecht verfügt."} });
            moduleLanguageStrings.Add(TechnologyAllAnalyzerDirectUserAccessRightDetailedDeniedUserExplanation, new Dictionary<string, string> { { strEnUs, "Delete the denied [{0}] access right of account {1} because the account already has an equal or higher denied access right."}, { strEnGb, "Delete the denied [{0}] access right of account {1} because the account already has an equal or higher denied access right."}, { strDeDe, "Das verweigerte Zugriffsrecht [{0}] des Kontos {1} löschen, da das Konto bereits über ein gleiches oder höherwertiges verweigertes Zugriffsrecht verfügt."} });
            // There are three slots: {0} the right, {1} the account and {2} the group through
            // which the account already holds the right. The German text places {2} in the middle
            // of the sentence, not at its end. Slots are matched by number, so the same three
            // values serve both.
            moduleLanguageStrings.Add(TechnologyAllAnalyzerDirectUserAccessRightDetailedAllowedGroupExplanation, new Dictionary<string, string> { { strEnUs, "Delete the [{0}] access right for account {1} because the account already has that access right through membership in group {2}."}, { strEnGb, "Delete the [{0}] access right for account {1} because the account already has that access right through membership in group {2}."}, { strDeDe, "Das Zugriffsrecht [{0}] für das Konto {1} löschen, da das Konto durch die Mitgliedschaft in der Gruppe {2} bereits über dieses Zugriffsrecht verfügt."} });
            moduleLanguageStrings.Add(TechnologyAllAnalyzerDirectUserAccessRightDetailedDeniedGroupExplanation, new Dictionary<string, string> { { strEnUs, "Delete the denied [{0}] access right for account {1} because the account already has that denied access right through membership in group {2}."}, { strEnGb, "Delete the denied [{0}] access right for account {1} because the account already has that denied access right through membership in group {2}."}, { strDeDe, "Das verweigerte Zugriffsrecht [{0}] für das Konto {1} löschen, da das Konto durch die Mitgliedschaft in der Gruppe {2} bereits über dieses verweigerte Zugriffsrecht verfügt."} });
            // {0} appears twice, and both positions receive the same value, so a right R shows as
            // '[R]' at the start and near the end; {1} holds the user account. Repeating a slot
            // index needs no extra argument.
            moduleLanguageStrings.Add(TechnologyAllAnalyzerDirectUserAccessRightDetailedGroupMissingExplanation, new Dictionary<string, string> { { strEnUs, "The access right [{0}] can NOT be deleted for the user account {1}, since this account has been added to a group, which has at least the [{0}] access right." }, { strEnGb, "The access right [{0}] can NOT be deleted for the user account {1}, since this account has been added to a group, which has at least the [{0}] access right." }, { strDeDe, "Das Zugriffsrecht [{0}] kann NICHT für das Benutzerkonto {1} gelöscht werden, bis dieses Konto zu einer Gruppe hinzugefügt wurde, die mindestens das [{0}] Zugriffsrecht hat." } });
            moduleLanguageStrings.Add(TechnologyAllAnalyzerDirectUserAccessRightDetailedDeniedGroupMissingExplanation, new Dictionary<string, string> { { strEnUs, "The denied access right [{0}] can NOT be deleted for the user account {1}, since this account has been added to a group, which has at least the denied [{0}] access right." }, { strEnGb, "The denied access right [{0}] can NOT be deleted for the user account {1}, since this account has been added to a group, which has at least the denied [{0}] access right." }, { strDeDe, "Das verweigerte Zugriffsrecht [{0}] kann NICHT für das Benutzerkonto {1} gelöscht werden, bis dieses Konto zu einer Gruppe hinzugefügt wurde, die mindestens das verweigerte [{0}] Zugriffsrecht hat." } });
            // The redundant-permission detailed texts use the same slot order as the direct-user
            // ones above: {0} right, {1} account and, where present, {2} group. They are separate
            // identifiers, so the two analyzers can word their reasons independently.
            moduleLanguageStrings.Add(TechnologyAllAnalyzerRedundantPermissionsDetailedAllowedAccountExplanation, new Dictionary<string, string> { { strEnUs, "Delete the [{0}] access right for the {1} account because this account already has an equal or a higher access right."}, { strEnGb, "Delete the [{0}] access right for the {1} account because this account already has an equal or a higher access right."}, { strDeDe, "Das Zugriffsrecht [{0}] für das Konto {1} löschen, da dieses Konto bereits über ein gleiches oder umfangreicheres Zugriffsrecht verfügt."} });
            moduleLanguageStrings.Add(TechnologyAllAnalyzerRedundantPermissionsDetailedDeniedAccountExplanation, new Dictionary<string, string> { { strEnUs, "Delete the denied [{0}] access right for the {1} account because this account already has an equal or a higher denied access right."}, { strEnGb, "Delete the denied [{0}] access right for the {1} account because this account already has an equal or a higher denied access right."}, { strDeDe, "Das verweigerte Zugriffsrecht [{0}] für das Konto {1} löschen, da dieses Konto bereits über ein gleiches oder umfangreicheres verweigertes Zugriffsrecht verfügt."} });
            // The group case has three slots. A right R, account A and group G give 'Delete the
            // [R] access right for account A because this account already has an equal or a higher
            // access right through membership in group G.'.
            moduleLanguageStrings.Add(TechnologyAllAnalyzerRedundantPermissionsDetailedAllowedGroupExplanation, new Dictionary<string, string> { { strEnUs, "Delete the [{0}] access right for account {1} because this account already has an equal or a higher access right through membership in group {2}."}, { strEnGb, "Delete the [{0}] access right for account {1} because this account already has an equal or a higher access right through membership in group {2}."}, { strDeDe, "Das Zugriffsrecht [{0}] für das Konto {1} löschen, da dieses Konto durch die Mitgliedschaft in der Gruppe {2} bereits über ein gleiches oder umfangreicheres Zugriffsrecht verfügt."} });
            moduleLanguageStrings.Add(TechnologyAllAnalyzerRedundantPermissionsDetailedDeniedGroupExplanation, new Dictionary<string, string> { { strEnUs, "Delete the denied [{0}] access right for account {1} because this account already has an equal or a higher denied access right through membership in group {2}."}, { strEnGb, "Delete the denied [{0}] access right for account {1} because this account already has an equal or a higher denied access right through membership in group {2}."}, { strDeDe, "Das verweigerte Zugriffsrecht [{0}] für das Konto {1} löschen, da dieses Konto durch die Mitgliedschaft in der Gruppe {2} bereits über ein gleiches oder umfangreicheres verweigertes Zugriffsrecht verfügt."} });
            #endregion

            #region TechnologyAllAnalyzerMovedObject

            // The moved-object texts are a name, a description, a fixed explanation, and three
            // detail texts without slots. The detail texts say on which side the account is
            // missing: the parent, the child, or both.
            moduleLanguageStrings.Add(TechnologyAllAnalyzerMovedObjectName, new Dictionary<string, string> { { strEnUs, "Moved objects" }, { strEnGb, "Moved objects" }, { strDeDe, "Verschobene Objekte" } });
            moduleLanguageStrings.Add(TechnologyAllAnalyzerMovedObjectDescription, new Dictionary<string, string> { { strEnUs, "Detect and analyze moved objects." }, { strEnGb, "Detect and analyze moved objects." }, { strDeDe, "Erkenne und analysiere verschobene Objekte." } });
            moduleLanguageStrings.Add(TechnologyAllAnalyzerMovedObjectExplanation, new Dictionary<string, string> { { strEnUs, "Repair inheritance for moved object." }, { strEnGb, "Repair inheritance for moved object." }, { strDeDe, "Vererbung für verschobenes Objekt reparieren." } });
            moduleLanguageStrings.Add(TechnologyAllAnalyzerMovedObjectExplanationAccountMissingInParent, new Dictionary<string, string> { { strEnUs, "Child is missing in parent" }, { strEnGb, "Child is missing in parent" }, { strDeDe, "Kind ist im übergeordenten Elternpfad nicht enthalten." } });
            moduleLanguageStrings.Add(TechnologyAllAnalyzerMovedObjectExplanationAccountMissingInChild, new Dictionary<string, string> { { strEnUs, "Parents missing in child" }, { strEnGb, "Parents missing in child" }, { strDeDe, "Eltern sind im untergeordneten Pfad nicht enthalten." } });
            // The third detail text covers an account found on neither side. Together with the two
            // above, it gives one text for each combination of missing sides.
            moduleLanguageStrings.Add(TechnologyAllAnalyzerMovedObjectExplanationAccountMissingInParentAndChild, new Dictionary<string, string> { { strEnUs, "Account missing in parent and child" }, { strEnGb, "Account missing in parent and child" }, { strDeDe, "Konto ist weder im über- noch im untergeordneten Pfad enthalten." } });
            #endregion

            #region TechnologyAllAnalyzerListAccessRights

            // The list-rights texts are a name, a description, five short findings without slots
            // and a general explanation, followed by two longer hints.
            moduleLanguageStrings.Add(TechnologyAllAnalyzerListAccessRightsName, new Dictionary<string, string> { { strEnUs, "List access rights" }, { strEnGb, "List access rights" }, { strDeDe, "List-Berechtigungen" } });
            moduleLanguageStrings.Add(TechnologyAllAnalyzerListAccessRightsDescription, new Dictionary<string, string> { { strEnUs, "Analysis of all access rights of directory trees with regard to the accessibility of all directories for all authorized users." }, { strEnGb, "Analysis of all access rights of directory trees with regard to the accessibility of all directories for all authorized users." }, { strDeDe, "Analyse aller Zugriffsberechtigungen von Verzeichnisbäumen hinsichtlich der Erreichbarkeit aller Verzeichnisse für alle berechtigten Benutzer." } });
            // These findings are short labels without slots. The German labels are phrased as
            // findings, for example with 'erkannt' or 'identifiziert', while the English ones are
            // noun phrases.
            moduleLanguageStrings.Add(TechnologyAllAnalyzerListAccessRightsRedundantListGroupsHint, new Dictionary<string, string> { { strEnUs, "Redundant list groups" }, { strEnGb, "Redundant list groups" }, { strDeDe, "Redundante Listgruppen erkannt" } });
            moduleLanguageStrings.Add(TechnologyAllAnalyzerListAccessRightsMissingListGroup, new Dictionary<string, string> { { strEnUs, "Missing list group" }, { strEnGb, "Missing list group" }, { strDeDe, "Fehlende Listgruppe identifiziert" } });
            moduleLanguageStrings.Add(TechnologyAllAnalyzerListAccessRightsTooManyListGroups, new Dictionary<string, string> { { strEnUs, "Too many list groups" }, { strEnGb, "Too many list groups" }, { strDeDe, "Mehr als eine Listgruppe gefunden" } });
            moduleLanguageStrings.Add(TechnologyAllAnalyzerListAccessRightsMissingListGroupMember, new Dictionary<string, string> { { strEnUs, "Missing list group member" }, { strEnGb, "Missing list group member" }, { strDeDe, "Fehlendes Mitglied der Listgruppe" } });
            moduleLanguageStrings.Add(TechnologyAllAnalyzerListAccessRightsListGroupMemberNotRequired, new Dictionary<string, string> { { strEnUs, "List group member not required" }, { strEnGb, "List group member not required" }, { strDeDe, "Ein Mitglied der Listgruppe ist nicht notwendig" } });
            moduleLanguageStrings.Add(TechnologyAllAnalyzerListAccessRightsExplanation, new Dictionary<string, string> { { strEnUs, "Grant only necessary users list rights - add missing users and remove superfluous users." }, { strEnGb, "Grant only necessary users list rights - add missing users and remove superfluous users." }, { strDeDe, "Nur nötige Benutzer Listerechte einräumen - fehlende Benutzer hinzufügen und überflüssige Benutzer entfernen." } });
            // Each long culture text is two literals joined with +. The first literal ends with a
            // space, and that space is what separates the words at the join, so an edit that drops
            // it runs two words together. The bracketed right name matches the list-directory
            // category label, and in German the label 'Ordnerinhalt anzeigen'.
            moduleLanguageStrings.Add(TechnologyAllAnalyzerListAccessRightsContentListGroupDetectedExplanation, new Dictionary<string, string>
                {
                    {
                        strEnUs,
                        "There exists a group with [list directory] permissions. The users can browse and see all data within that " +
                        "part of the tree. Does not match the Need-To-Know compliance."
                    },
                    {
                        strEnGb,
                        "There exist a group with [list directory] permissions. The users can browse and see all data within that " +
                        "part of the tree. Does not match the Need-To-Know compliance."
                    },
                    {
                        strDeDe,
                        "Es wurde eine Gruppe mit dem Recht [Ordnerinhalt anzeigen] entdeckt. Benutzer können durch den ganzen Verzeichniss-Baum " +
                        "navigieren und alle Daten einsehen, jedoch nicht ausführen. Dies enspricht nicht dem Need-to-Know-Prinzip."
                    }
                });
            // The blank lines inside each element are only whitespace and do not become part of
            // the strings. The bracketed replacement right matches the 'Restricted Modify'
            // category label and its German form.
            moduleLanguageStrings.Add(TechnologyAllAnalyzerListAccessRightsDenyListGroupDetectedExplanation, new Dictionary<string, string>
                {
                    {
                        strEnUs,

                        "There exists a deny list permission. This can be removed an replaced with [restricted modify] permission."
                    },
                    {
                        strEnGb,

                        "There exist a deny list permision. This can be removed an replaced with [restricted modify] permission."
                    },
                    {
                        strDeDe,

                        "Es wurde eine Verweigerungs-Listgruppe gefunden. Diese kann durch die Berechtigung [Eingeschränktes Ändern] ersetzt werden."
                    }
                });
            #endregion

            #region TechnologyFsAnalyzerShareOpenShare

            // The share texts come in Name, Description and finding order for each check: open
            // share, inherited ACL, Everyone with full control, and non-administrative share.
            moduleLanguageStrings.Add(TechnologyFsAnalyzerShareOpenShareName, new Dictionary<string, string> { { strEnUs, "Open Share" }, { strEnGb, "Open Share" }, { strDeDe, "Offene Freigabe" } });
            moduleLanguageStrings.Add(TechnologyFsAnalyzerShareOpenShareDescription, new Dictionary<string, string> { { strEnUs, "All authenticated accounts (Active Directory and local) have at least read access rights to the information on the file system share. This can lead to uncontrolled data leakage." }, { strEnGb, "All authenticated accounts (Active Directory and local) have at least read access rights to the information on the file system share. This can lead to uncontrolled data leakage." }, { strDeDe, "Alle authentifizierten Konten (Active Directory und lokal) haben mindestens das Lese-Zugriffsrecht auf die Informationen der Dateisystem-Freigabe. Damit kann ein unkontrollierter Datenabfluss erfolgen." } });
            // Two slots sit inside literal brackets joined by a literal '->', so values P and R
            // give a text that begins 'The NTFS access right [P] -> [R] results ...'. This variant
            // covers a list inherited as a whole. The next covers a single inherited entry, and
            // the one after that a right that is not inherited.
            moduleLanguageStrings.Add(TechnologyFsAnalyzerShareOpenShareIndirectNtfsAccessRightInheritedAcl, new Dictionary<string, string> { { strEnUs, "The NTFS access right [{0}] -> [{1}] results to access rights from everyone to this share. The NTFS access rights are inherited and therefore cannot be cleaned up by CARO." }, { strEnGb, "The NTFS access right [{0}] -> [{1}] results to access rights from everyone to this share. The NTFS access rights are inherited and therefore cannot be cleaned up by CARO." }, { strDeDe, "Das NTFS Zugriffsrecht [{0}] -> [{1}] führt zu Zugriffsrechten von jedem auf diese Freigabe. Die NTFS-Zugriffsrechte sind vererbt und können daher durch CARO nicht bereinigt werden." } });
            moduleLanguageStrings.Add(TechnologyFsAnalyzerShareOpenShareIndirectNtfsAccessRightInheritedAce, new Dictionary<string, string> { { strEnUs, "The NTFS access right [{0}] -> [{1}] results to access rights from everyone to this share. This access right is inherited from the parent and therefore cannot be cleaned up by CARO." }, { strEnGb, "The NTFS access right [{0}] -> [{1}] results to access rights from everyone to this share. This access right is inherited from the parent and therefore cannot be cleaned up by CARO." }, { strDeDe, "Das NTFS Zugriffsrecht [{0}] -> [{1}] führt zu Zugriffsrechten von jedem auf diese Freigabe. Dieses Zugriffsrecht ist vererbt und kann daher durch CARO nicht bereinigt werden." } });
            // This plain variant has no closing sentence about inheritance, since it covers the
            // case the two texts above leave out. The remove text that follows uses the same two
            // slots for the direct right to be removed.
            moduleLanguageStrings.Add(TechnologyFsAnalyzerShareOpenShareIndirectNtfsAccessRight, new Dictionary<string, string> { { strEnUs, "The NTFS access right [{0}] -> [{1}] results to access rights from everyone to this share." }, { strEnGb, "The NTFS access right [{0}] -> [{1}] results to access rights from everyone to this share." }, { strDeDe, "Das NTFS Zugriffsrecht [{0}] -> [{1}] führt zu Zugriffsrechten von jedem auf diese Freigabe." } });
            // This text uses the same [{0}] -> [{1}] pair as the findings above, so a finding and
            // its proposed removal can be filled from the same two values.
            moduleLanguageStrings.Add(TechnologyFsAnalyzerShareOpenShareRemoveAce, new Dictionary<string, string> { { strEnUs, "Remove the direct NTFS access right [{0}] -> [{1}] to avoid access rights from everyone to this share." }, { strEnGb, "Remove the direct NTFS access right [{0}] -> [{1}] to avoid access rights from everyone to this share." }, { strDeDe, "Entferne das direkte NTFS Zugriffsrecht [{0}] -> [{1}], um Zufriffrechte von jedem auf diese Freigabe zu verhindern." } });
            moduleLanguageStrings.Add(TechnologyFsAnalyzerShareInheritedAclName, new Dictionary<string, string> { { strEnUs, "Inheritance activated" }, { strEnGb, "Inheritance activated" }, { strDeDe, "Aktivierte Vererbung" } });
            // The description states the rule as advice. The finding text after it restates the
            // rule as a detected condition, and neither text has a slot.
            moduleLanguageStrings.Add(TechnologyFsAnalyzerShareInheritedAclDescription, new Dictionary<string, string> { { strEnUs, "The inheritance of NTFS access rights on shares should be disabled. Remotely changing inherited NTFS permissions will delete all access rights and make the share unusable." }, { strEnGb, "The inheritance of NTFS access rights on shares should be disabled. Remotely changing inherited NTFS permissions will delete all access rights and make the share unusable." }, { strDeDe, "Die Vererbung von NTFS-Zugriffsrechten auf Freigaben sollte deaktiviert sein. Das Ändern vererbter NTFS-Berechtigungen aus der Ferne löscht alle Zugriffsrechte und macht die Freigabe unbrauchbar." } });
            moduleLanguageStrings.Add(TechnologyFsAnalyzerShareInheritedAcl, new Dictionary<string, string> { { strEnUs, "The inheritance of NTFS access rights is enabled. Remotely changing inherited NTFS permissions will delete all access rights and make the share unusable." }, { strEnGb, "The inheritance of NTFS access rights is enabled. Remotely changing inherited NTFS permissions will delete all access rights and make the share unusable." }, { strDeDe, "Die Vererbung der NTFS-Zugriffsrechte ist aktivierte. Das Ändern vererbter NTFS-Berechtigungen aus der Ferne löscht alle Zugriffsrechte und macht die Freigabe unbrauchbar." } });
            moduleLanguageStrings.Add(TechnologyFsAnalyzerShareEveryoneFullControlShareName, new Dictionary<string, string> { { strEnUs, "Everyone Full-Control Share" }, { strEnGb, "Everyone Full-Control Share" }, { strDeDe, "Jeder Vollzugriff Freigabe" } });
            // The Everyone check describes a ceiling of Change rights in the description, and the
            // finding that follows reports Full-Control. Neither text needs a slot, because the
            // account in question is fixed.
            moduleLanguageStrings.Add(TechnologyFsAnalyzerShareEveryoneFullControlShareDescription, new Dictionary<string, string> { { strEnUs, "The Everyone account should have a maximum of Change access rights to the share. With Full-Control access rights there is a risk that users with extended NTFS access rights could unknowingly cause damage." }, { strEnGb, "The Everyone account should have a maximum of Change access rights to the share. With Full-Control access rights there is a risk that users with extended NTFS access rights could unknowingly cause damage." }, { strDeDe, "Das Jeder-Konto sollte maximal Ändern-Zugriffsrecht auf der Freigabe haben. Bei Vollzugriff besteht das Risiko, dass bei erweiterten NTFS-Zugriffsrechten Anwender unbewusst Schaden anrichten können." } });
            moduleLanguageStrings.Add(TechnologyFsAnalyzerShareEveryoneFullControlShare, new Dictionary<string, string> { { strEnUs, "The Everyone account has Full-Control access rights to the share. With Full-Control access rights there is a risk that users with extended NTFS access rights could unknowingly cause damage." }, { strEnGb, "The Everyone account has Full-Control access rights to the share. With Full-Control access rights there is a risk that users with extended NTFS access rights could unknowingly cause damage." }, { strDeDe, "Das Jeder-Konto hat Vollzugriff auf die Freigabe. Bei Vollzugriff besteht das Risiko, dass bei erweiterten NTFS-Zugriffsrechten Anwender unbewusst Schaden anrichten können." } });
            moduleLanguageStrings.Add(TechnologyFsAnalyzerShareCustomShareName, new Dictionary<string, string> { { strEnUs, "Non-administrative Share" }, { strEnGb, "Non-administrative Share" }, { strDeDe, "Nicht-administrative Freigabe" } });
            // 'C$' is plain text: a dollar sign has no special meaning in a regular C# string or
            // among brace-numbered slots, so it is stored and shown as written.
            moduleLanguageStrings.Add(TechnologyFsAnalyzerShareCustomShareDescription, new Dictionary<string, string> { { strEnUs, "Check servers for the existence of shares. Administrative shares (C$, etc.) are ignored. Shares can allow uncontrolled access to critical information." }, { strEnGb, "Check servers for the existence of shares. Administrative shares (C$, etc.) are ignored. Shares can allow uncontrolled access to critical information." }, { strDeDe, "Server auf die Existenz von Freigaben prüfen. Administrative Freigaben (C$, etc.) werden ignoriert. Freigaben können unkontrollierten Zugriff auf kritische Informationen ermöglichen." } });
            moduleLanguageStrings.Add(TechnologyFsAnalyzerShareCustomShare, new Dictionary<string, string> { { strEnUs, "This is a non-administrative share, that can allow uncontrolled access to critical information." }, { strEnGb, "This is a non-administrative share, that can allow uncontrolled access to critical information" }, { strDeDe, "Dies ist keine administrative Freigabe, die unkontrollierten Zugriff auf kritische Informationen ermöglichen kann." } });
            #endregion

            #region welvanix.modules.admin

            #region TechnologyAllAnalyzerComputerInactive

            // The directory computer, group and user checks follow. Most descriptions start with a
            // source prefix and a dash, so the origin shows in the text itself.
            moduleLanguageStrings.Add(TechnologyAdAnalyzerComputerInactiveName, new Dictionary<string, string> { { strEnUs, "Inactive computers" }, { strEnGb, "Inactive computers" }, { strDeDe, "Inaktive Computer" } });
            moduleLanguageStrings.Add(TechnologyAdAnalyzerComputerInactiveDescription, new Dictionary<string, string> { { strEnUs, "Active Directory - Analyze all computers to see if they have been inactive for too long." }, { strEnGb, "Active Directory - Analyze all computers to see if they have been inactive for too long." }, { strDeDe, "Active Directory - Analysiere alle Computer, ob sie zu lange inaktiv waren." } });
            moduleLanguageStrings.Add(TechnologyAdAnalyzerComputerInactiveHintOnlyLastLogon, new Dictionary<string, string> { { strEnUs, "Inactive for more then 30 days. Last logon time was {0}" }, { strEnGb, "Inactive for more then 30 days. Last logon time was {1}" }, { strDeDe, "Seit mindestens 30 Tagen inaktiv. Letzte Logon Zeit war {2}" } });
            #endregion

            #region TechnologyAllAnalyzerEmptyGroupName

            // These are the texts for groups without a description. The hint has no slot and reads
            // the same for every group found.
            moduleLanguageStrings.Add(TechnologyAdAnalyzerGroupWithoutDescriptionName, new Dictionary<string, string> { { strEnUs, "Groups without a description" }, { strEnGb, "Groups without a description" }, { strDeDe, "Gruppen ohne Beschreibung" } });
            moduleLanguageStrings.Add(TechnologyAdAnalyzerGroupWithoutDescriptionDescription, new Dictionary<string, string> { { strEnUs, "Active Directory - Analyze all groups that have no description." }, { strEnGb, "Active Directory - Analyse all groups that have no description." }, { strDeDe, "Active Directory - Alle Gruppen analysieren, die keine Beschreibung besitzen." } });
            moduleLanguageStrings.Add(TechnologyAdAnalyzerGroupWithoutDescriptionHint, new Dictionary<string, string> { { strEnUs, "Group without a description." }, { strEnGb, "Group without a description." }, { strDeDe, "Gruppe ohne Beschreibung." } });
            #endregion

            #region TechnologyAdAnalyzerGroupEmpty

            // These are the empty-group texts. The description and hint have no slots and differ
            // only in sentence form.
            moduleLanguageStrings.Add(TechnologyAdAnalyzerEmptyGroupName, new Dictionary<string, string> { { strEnUs, "Empty groups" }, { strEnGb, "Empty groups" }, { strDeDe, "Leere Gruppen" } });
            moduleLanguageStrings.Add(TechnologyAdAnalyzerEmptyGroupDescription, new Dictionary<string, string> { { strEnUs, "Active Directory - Analyze all groups that have no members." }, { strEnGb, "Active Directory - Analyse all groups that have no members." }, { strDeDe, "Active Directory - Alle Gruppen analysieren, die keine Mitglieder besitzen." } });
            moduleLanguageStrings.Add(TechnologyAdAnalyzerEmptyGroupHint, new Dictionary<string, string> { { strEnUs, "Group without members." }, { strEnGb, "Group without members." }, { strDeDe, "Gruppe ohne Mitglieder." } });
            #endregion

            #region TechnologyAdAnalyzerUserPasswordAge

            moduleLanguageStrings.Add(TechnologyAdAnalyzerUserPasswordAgeName, new Dictionary<string, string> { { strEnUs, "Users with outdated password" }, { strEnGb, "Users with outdated password" }, { strDeDe, "Benutzer mit veraltetem Kennwort" } });
            // This description does not mention a threshold. The day labels and the hints that
            // carry the days in a slot appear in a later block of this constructor.
            moduleLanguageStrings.Add(TechnologyAdAnalyzerUserPasswordAgeDescription, new Dictionary<string, string> { { strEnUs, "Active Directory - Analyze all users if they haven't changed their password for too long." }, { strEnGb, "Active Directory - Analyze all users if they haven't changed their password for too long." }, { strDeDe, "Active Directory - Analysiere alle Benutzer, ob sie zu lange nicht ihr Kennwort verändert haben." } });
            moduleLanguageStrings.Add(TechnologyAdAnalyzerUserPasswordAgeHintFixedAge, new Dictionary<string, string> { { strEnUs, "Password too old: password age {0}." }, { strEnGb, "Password too old: password age {1}." }, { strDeDe, "Kennwort ist zu alt: Kennwortalter {2}." } });
            #endregion

            #region TechnologyAdAnalyzerPasswordNeverExpire

            moduleLanguageStrings.Add(TechnologyAdAnalyzerPasswordNeverExpireName, new Dictionary<string, string> { { strEnUs, "User password never expire" }, { strEnGb, "User password never expire" }, { strDeDe, "Benutzer-Kennwort läuft nicht ab" } });
            moduleLanguageStrings.Add(TechnologyAdAnalyzerPasswordNeverExpireDescription, new Dictionary<string, string> { { strEnUs, "Active Directory - Analyze all users whose password never expires" }, { strEnGb, "Active Directory - Analyse all users whose password never expires" }, { strDeDe, "Active Directory - Analysiere alle Benutzer mit nie ablaufenden Kennwörtern" } });
            // {0} receives the User Account Control value: a value V ends the en-US text with
            // 'User Account Control: V.', and the German text ends with the same value after its
            // own label.
            moduleLanguageStrings.Add(TechnologyAdAnalyzerPasswordNeverExpireHint, new Dictionary<string, string> { { strEnUs, "User password never expire. User Account Control: {0}." }, { strEnGb, "User password never expire. User Account Control: {0}." }, { strDeDe, "Kennwort läuft nicht ab, UAC-Wert: {0}." } });
            #endregion

            #region TechnologyAdAnalyzerUserInactive

            // These are the inactive-user texts. The hint here states a fixed period of days in
            // its wording, while the variant added after the regions takes the days from a slot.
            moduleLanguageStrings.Add(TechnologyAdAnalyzerUserInactiveName, new Dictionary<string, string> { { strEnUs, "User Inactive" }, { strEnGb, "User Inactive" }, { strDeDe, "Inaktive Benutzer" } });
            moduleLanguageStrings.Add(TechnologyAdAnalyzerUserInactiveDescription, new Dictionary<string, string> { { strEnUs, "Active Directory - Analyze all users if they have not been logged in for too long." }, { strEnGb, "Active Directory - Analyze all users if they have not been logged in for too long." }, { strDeDe, "Active Directory - Analysiere alle Benutzer, ob sie zu lange nicht angemeldet waren." } });
            // {0} receives the last logon time in all three cultures. The number of days is
            // literal text and does not change with any setting.
            moduleLanguageStrings.Add(TechnologyAdAnalyzerUserInactiveHintOnlyLastLogon, new Dictionary<string, string> { { strEnUs, "Inactive for more then 30 days. Last logon time was {0}." }, { strEnGb, "Inactive for more then 30 days. Last logon time was {0}." }, { strDeDe, "Inaktiv seit mehr als 30 Tagen. Letzte Logon-Zeit war {0}." } });
            #endregion

            #region TechnologyAdAnalyzerUserDeactivated

            // These are the deactivated-user texts, including a configuration label and
            // description for the target location that the explanation names.
            moduleLanguageStrings.Add(TechnologyAdAnalyzerUserDeactivatedName, new Dictionary<string, string> { { strEnUs, "User Deactivated" }, { strEnGb, "User Deactivated" }, { strDeDe, "Deaktivierte Benutzer" } });
            moduleLanguageStrings.Add(TechnologyAdAnalyzerUserDeactivatedDescription, new Dictionary<string, string> { { strEnUs, "Active Directory - Analyze all users, which are deactivated." }, { strEnGb, "Active Directory - Analyse all users, which are deactivated." }, { strDeDe, "Active Directory - Analysiere alle Benutzer, die deaktiviert sind." } });
            moduleLanguageStrings.Add(TechnologyAdAnalyzerUserDeactivatedHint, new Dictionary<string, string> { { strEnUs, "Deactivated user" }, { strEnGb, "Deactivetad user" }, { strDeDe, "Deaktivierter Benutzer" } });
            // {0} is the destination for the disabled account; the label below calls it an LDAP
            // path. A path P gives 'Move disabled user account to P for disabled account settings
            // to take effect.'.
            moduleLanguageStrings.Add(TechnologyAdAnalyzerUserDeactivatedExplanation, new Dictionary<string, string> { { strEnUs, "Move disabled user account to {0} for disabled account settings to take effect." }, { strEnGb, "Move disabled user account to {0} for disabled account settings to take effect." }, { strDeDe, "Deaktiviertes Benutzerkonto nach {0} verschieben, damit die Einstellungen für deaktivierte Konten wirken." } });
            moduleLanguageStrings.Add(TechnologyAdAnalyzerUserDeactivatedConfigurationDescription, new Dictionary<string, string> { { strEnUs, "Move all disabled accounts to specific OU" }, { strEnGb, "Move all disabled accounts to specific OU" }, { strDeDe, "Verschiebe alle deaktivierten Benutzer in diese OU" } });
            moduleLanguageStrings.Add(TechnologyAdAnalyzerUserDeactivatedLabel, new Dictionary<string, string> { { strEnUs, "LDAP-Path for deactivated users" }, { strEnGb, "LDAP-Path for deactivated users" }, { strDeDe, "LDAP-Pfad für deaktivierte Benutzer" } });
            #endregion

            #region TechnologyAdAnalyzerRiskAssessmentAccountsGroupDescription

            // These are the label and description for a configuration group that gathers the
            // account risk-assessment settings.
            moduleLanguageStrings.Add(TechnologyAdAnalyzerRiskAssessmentAccountsGroupLabel, new Dictionary<string, string> { { strEnUs, "Accounts risk assessment configuration" }, { strEnGb, "Accounts risk assessment configuration" }, { strDeDe, "Konfiguration für das Risk-Assessment von Konten" } });
            moduleLanguageStrings.Add(TechnologyAdAnalyzerRiskAssessmentAccountsGroupDescription, new Dictionary<string, string> { { strEnUs, "Additional configuration parameters for the account risk assessments." }, { strEnGb, "Additional configuration parameters for the account risk assessments." }, { strDeDe, "Zusätzliche Einstellungen für Risk-Assessments von Konten." } });

            #endregion

            // Only slots {2} and {3} are referenced: {3} is the number of days and {2} the last
            // login. With 90 at {3} and a date D at {2}, the en-US text ends 'more than 90 days.
            // The last login was on D.'. Any values at {0} and {1} do not appear in the text, and
            // German uses the same two indices.
            moduleLanguageStrings.Add(TechnologyAdAnalyzerUserInactiveHint, new Dictionary<string, string>
            {
                // cspell:disable-next-line
                { strEnUs, "Deactivate user account because it has been inactive for more than {3} days. The last login was on {2}." },
                { strEnGb, "Deactivate user account because it has been inactive for more than {3} days. The last login was on {2}." },
                // cspell:disable-next-line
                { strDeDe, "Benutzerkonto deaktivieren, weil es seit mehr als {3} Tagen inaktiv ist. Die letzte Anmeldung erfolgte am {2}." }
            });
            // This label names the number of days a user may go without logging in. It has no
            // slots.
            moduleLanguageStrings.Add(TechnologyAdAnalyzerUserInactiveDaysLabel, new Dictionary<string, string>
            {
                { strEnUs, "Maximum days allowed users not logged in" },
                { strEnGb, "Maximum days allowed users not logged in" },
                // cspell:disable-next-line
                { strDeDe, "Maximale Anzahl an Tagen, die ein Benutzer nicht angemeldet war" }
            });

            moduleLanguageStrings.Add(TechnologyAdAnalyzerComputerInactiveHint, new Dictionary<string, string>
            {
                { strEnUs, "Inactive for more then {3} days. Last logon time was {0}." },
                // cspell:disable-next-line
                { strEnGb, "Inactive for more then {3} days. Last logon time was {1}." },
                // cspell:disable-next-line
                { strDeDe, "Seit mindestens {3} Tagen inaktiv. Letzte Logon Zeit war {2}." }
            });
            // This is the computer counterpart of the user label above; both are labels without
            // slots.
            moduleLanguageStrings.Add(TechnologyAdAnalyzerComputerInactiveDaysLabel, new Dictionary<string, string>
            {
                { strEnUs, "Maximum days allowed computers not logged in" },
                { strEnGb, "Maximum days allowed computers not logged in" },
                // cspell:disable-next-line
                { strDeDe, "Maximale Anzahl an Tagen, die ein Computer nicht angemeldet war" }
            });

            moduleLanguageStrings.Add(TechnologyAdAnalyzerUserPasswordAgeHint, new Dictionary<string, string>
            {
                { strEnUs, "Password has not been changed for more than {3} days. Last change was on {0}." },
                // cspell:disable-next-line
                { strEnGb, "Password has not been changed for more than {3} days. Last change was on {1}." },
                // cspell:disable-next-line
                { strDeDe, "Kennwort wurde seit mehr als {3} Tagen nicht erneuert. Die letzte Änderung erfolgte am {2}." }
            });
            // This label names the maximum password age in days and has no slot, like the other
            // day labels.
            moduleLanguageStrings.Add(TechnologyAdAnalyzerUserPasswordAgeDaysLabel, new Dictionary<string, string>
            {
                {strEnUs, "Maximum password age in days"},
                {strEnGb, "Maximum password age in days"},
                {strDeDe, "Maximales Password-Alter in Tagen"}
            });
            #region Ad user inactiv x days

            // The 'x' in these texts is plain text standing for a number of days, not a numbered
            // slot, so nothing is put into it.
            moduleLanguageStrings.Add(TechnologyAdAnalyzerUserInactiveXDaysName, new Dictionary<string, string> { { strEnUs, "Deactivated users with x days inactive" }, { strEnGb, "Deactivated users with x days inactive" }, { strDeDe, "Deaktivierte Benutzer mit x Tagen inaktiv" } });
            moduleLanguageStrings.Add(TechnologyAdAnalyzerUserInactiveXDaysDescription, new Dictionary<string, string> { { strEnUs, "Active Directory - Deactivated users with at least x days not logged in" }, { strEnGb, "Active Directory - Deactivated users with at least x days not logged in" }, { strDeDe, "Active Directory - Deaktivierte Benutzer, die mindestens x Tage nicht angemeldet waren." } });

            #endregion

            #region Ad user never logged in

            // The never-logged-in texts are a name, a description, a hint, and a label for the
            // allowed days since creation.
            moduleLanguageStrings.Add(TechnologyAdAnalyzerUserNeverLoggedInName, new Dictionary<string, string> { { strEnUs, "User never logged in" }, { strEnGb, "User never logged in" }, { strDeDe, "Nie angemeldete Benutzer" } });
            moduleLanguageStrings.Add(TechnologyAdAnalyzerUserNeverLoggedInDescription, new Dictionary<string, string> { { strEnUs, "Active Directory - Analyze all users if they have never been logged in." }, { strEnGb, "Active Directory - Analyze all users if they have never been logged in." }, { strDeDe, "Active Directory - Analysiere alle Benutzer, ob sie noch nie angemeldet waren." } });
            moduleLanguageStrings.Add(TechnologyAdAnalyzerUserNeverLoggedInHintNeverLoggedIn, new Dictionary<string, string> { { strEnUs, "Deactivate account because user has never logged in and was created more than {0} days ago on {1}." }, { strEnGb, "Deactivate account because user has never logged in and was created more than {0} days ago on {2}." }, { strDeDe, "Konto deaktivieren weil sich der Benutzer noch nie angemeldet hat und vor mehr als {0} Tagen am {3} erstellt wurde." } });
            // This label, without slots, names how many days a user may exist without a first
            // login.
            moduleLanguageStrings.Add(TechnologyAdAnalyzerUserNeverLoggedInDaysLabel, new Dictionary<string, string> { { strEnUs, "Maximum days allowed users never logged in since creation" }, { strEnGb, "Maximum days allowed users never logged in since creation" }, { strDeDe, "Maximale Anzahl an Tagen, die ein Benutzer seit seiner Erstellung bis heute nicht angemeldet war" } });

            #endregion

            #endregion
            #endregion

            // These are the account-test status texts: query, preparation, running count, saving
            // and result.
            moduleLanguageStrings.Add(TechnologyAllStatusScannerAccountsQuery, new Dictionary<string, string> { { strEnUs, "Gather information about accounts to be tested." }, { strEnGb, "Gather information about accounts to be tested." }, { strDeDe, "Ermittle Informationen über zu testende Konten." } });
            moduleLanguageStrings.Add(TechnologyAllStatusScannerAccountsPreparation, new Dictionary<string, string> { { strEnUs, "Prepare the account tests..." }, { strEnGb, "Prepare the account tests..." }, { strDeDe, "Bereite die Konto-Tests vor ..." } });
            // {0} is the number tested and {1} the total; 30 and 120 give '30 of 120 accounts
            // tested.'.
            moduleLanguageStrings.Add(TechnologyAllStatusScannerAccountsTest, new Dictionary<string, string> { { strEnUs, "{0} of {1} accounts tested." }, { strEnGb, "{0} of {1} accounts tested." }, { strDeDe, "{0} von {1} Konten getestet." } });
            // There are three slots: {0} is the number of results being saved, then {1} of {2}
            // accounts still under test. For example, 10, 40 and 120 give 'Saving 10 test results.
            // 40 of 120 accounts are still being tested.'.
            moduleLanguageStrings.Add(TechnologyAllStatusScannerAccountsSave, new Dictionary<string, string> { { strEnUs, "Saving {0} test results. {1} of {2} accounts are still being tested." }, { strEnGb, "Saving {0} test results. {1} of {2} accounts are still being tested." }, { strDeDe, "Speichere {0} Testergebnisse. {1} von {2} Konten werden noch getestet." } });
            moduleLanguageStrings.Add(TechnologyAllStatusScannerAccountsResult, new Dictionary<string, string> { { strEnUs, "{0} accounts tested." }, { strEnGb, "{0} accounts tested." }, { strDeDe, "{0} Konten getestet." } });

            #region TechnologyWindowsAccessCategory

            // Forty-five labels for logon rights and privileges follow, one identifier each, in
            // alphabetical order of the identifiers. None has slots.
            moduleLanguageStrings.Add(TechnologyWindowsServerAccessCategoryAssignPrimaryTokenPrivilege, new Dictionary<string, string> { { strEnUs, "Replace a process level token" }, { strEnGb, "Replace a process level token" }, { strDeDe, "Ersetzen eines Tokens auf Prozessebene" } });
            moduleLanguageStrings.Add(TechnologyWindowsServerAccessCategoryAuditPrivilege, new Dictionary<string, string> { { strEnUs, "Generate security audits" }, { strEnGb, "Generate security audits" }, { strDeDe, "Generieren von Sicherheitsüberwachungen" } });
            moduleLanguageStrings.Add(TechnologyWindowsServerAccessCategoryBackupPrivilege, new Dictionary<string, string> { { strEnUs, "Back up files and directories" }, { strEnGb, "Back up files and directories" }, { strDeDe, "Sichern von Dateien und Verzeichnissen" } });
            moduleLanguageStrings.Add(TechnologyWindowsServerAccessCategoryBatchLogonRight, new Dictionary<string, string> { { strEnUs, "Log on as a batch job" }, { strEnGb, "Log on as a batch job" }, { strDeDe, "Anmelden als Stapelverarbeitungsauftrag" } });
            moduleLanguageStrings.Add(TechnologyWindowsServerAccessCategoryChangeNotifyPrivilege, new Dictionary<string, string> { { strEnUs, "Bypass traverse checking" }, { strEnGb, "Bypass traverse checking" }, { strDeDe, "Auslassen der durchsuchenden Überprüfung" } });
            moduleLanguageStrings.Add(TechnologyWindowsServerAccessCategoryCreateGlobalPrivilege, new Dictionary<string, string> { { strEnUs, "Create global objects" }, { strEnGb, "Create global objects" }, { strDeDe, "Erstellen globaler Objekte" } });
            moduleLanguageStrings.Add(TechnologyWindowsServerAccessCategoryCreatePagefilePrivilege, new Dictionary<string, string> { { strEnUs, "Create a pagefile" }, { strEnGb, "Create a pagefile" }, { strDeDe, "Erstellen einer Auslagerungsdatei" } });
            moduleLanguageStrings.Add(TechnologyWindowsServerAccessCategoryCreatePermanentPrivilege, new Dictionary<string, string> { { strEnUs, "Create permanent shared objects" }, { strEnGb, "Create permanent shared objects" }, { strDeDe, "Erstellen von dauerhaft freigegebenen Objekten" } });
            moduleLanguageStrings.Add(TechnologyWindowsServerAccessCategoryCreateSymbolicLinkPrivilege, new Dictionary<string, string> { { strEnUs, "Create symbolic links" }, { strEnGb, "Create symbolic links" }, { strDeDe, "Erstellen symbolischer Verknüpfungen" } });
            moduleLanguageStrings.Add(TechnologyWindowsServerAccessCategoryCreateTokenPrivilege, new Dictionary<string, string> { { strEnUs, "Create a token object" }, { strEnGb, "Create a token object" }, { strDeDe, "Erstellen eines Tokenobjekts" } });
            moduleLanguageStrings.Add(TechnologyWindowsServerAccessCategoryDebugPrivilege, new Dictionary<string, string> { { strEnUs, "Debug programs" }, { strEnGb, "Debug programs" }, { strDeDe, "Debuggen von Programmen" } });
            moduleLanguageStrings.Add(TechnologyWindowsServerAccessCategoryDelegateSessionUserImpersonatePrivilege, new Dictionary<string, string> { { strEnUs, "Obtain an impersonation token for another user in the same session" }, { strEnGb, "Obtain an impersonation token for another user in the same session" }, { strDeDe, "Abrufen eines Identitätstoken für einen anderen Benutzer in derselben Sitzung" } });
            // The Deny entries sit together because of the alphabetical order. Each denies a logon
            // kind that also has its own allowing label in this set, such as batch, local,
            // network, remote and service logon.
            moduleLanguageStrings.Add(TechnologyWindowsServerAccessCategoryDenyBatchLogonRight, new Dictionary<string, string> { { strEnUs, "Deny batch logon" }, { strEnGb, "Deny batch logon" }, { strDeDe, "Anmelden als Batchauftrag verweigern" } });
            moduleLanguageStrings.Add(TechnologyWindowsServerAccessCategoryDenyInteractiveLogonRight, new Dictionary<string, string> { { strEnUs, "Deny log on locally" }, { strEnGb, "Deny log on locally" }, { strDeDe, "Lokal anmelden verweigern" } });
            moduleLanguageStrings.Add(TechnologyWindowsServerAccessCategoryDenyNetworkLogonRight, new Dictionary<string, string> { { strEnUs, "Deny network logon" }, { strEnGb, "Deny network logon" }, { strDeDe, "Zugriff vom Netzwerk auf diesen Computer verweigern" } });
            moduleLanguageStrings.Add(TechnologyWindowsServerAccessCategoryDenyRemoteInteractiveLogonRight, new Dictionary<string, string> { { strEnUs, "Deny remote interactive logon" }, { strEnGb, "Deny remote interactive logon" }, { strDeDe, "Anmelden über Remotedesktopdienste verweigern" } });
            moduleLanguageStrings.Add(TechnologyWindowsServerAccessCategoryDenyServiceLogonRight, new Dictionary<string, string> { { strEnUs, "Deny log on as a service" }, { strEnGb, "Deny log on as a service" }, { strDeDe, "Anmelden als Dienst verweigern" } });
            moduleLanguageStrings.Add(TechnologyWindowsServerAccessCategoryEnableDelegationPrivilege, new Dictionary<string, string> { { strEnUs, "Enable computer and user accounts to be trusted for delegation" }, { strEnGb, "Enable computer and user accounts to be trusted for delegation" }, { strDeDe, "Ermöglichen, dass Computer- und Benutzerkonten für Delegierungszwecke vertraut wird" } });
            moduleLanguageStrings.Add(TechnologyWindowsServerAccessCategoryImpersonatePrivilege, new Dictionary<string, string> { { strEnUs, "Impersonate a client after authentication" }, { strEnGb, "Impersonate a client after authentication" }, { strDeDe, "Annehmen der Clientidentität nach Authentifizierung" } });
            moduleLanguageStrings.Add(TechnologyWindowsServerAccessCategoryIncreaseBasePriorityPrivilege, new Dictionary<string, string> { { strEnUs, "Increase scheduling priority" }, { strEnGb, "Increase scheduling priority" }, { strDeDe, "Anheben der Zeitplanungspriorität" } });
            moduleLanguageStrings.Add(TechnologyWindowsServerAccessCategoryIncreaseQuotaPrivilege, new Dictionary<string, string> { { strEnUs, "Adjust memory quotas for a process" }, { strEnGb, "Adjust memory quotas for a process" }, { strDeDe, "Anpassen von Speicherkontingenten für einen Prozess" } });
            moduleLanguageStrings.Add(TechnologyWindowsServerAccessCategoryIncreaseWorkingSetPrivilege, new Dictionary<string, string> { { strEnUs, "Increase a process working set" }, { strEnGb, "Increase a process working set" }, { strDeDe, "Arbeitssatz eines Prozesses vergrößern" } });
            moduleLanguageStrings.Add(TechnologyWindowsServerAccessCategoryInteractiveLogonRight, new Dictionary<string, string> { { strEnUs, "Log on locally" }, { strEnGb, "Log on locally" }, { strDeDe, "Lokal anmelden" } });
            moduleLanguageStrings.Add(TechnologyWindowsServerAccessCategoryLoadDriverPrivilege, new Dictionary<string, string> { { strEnUs, "Load and unload device drivers" }, { strEnGb, "Load and unload device drivers" }, { strDeDe, "Laden und Entfernen von Gerätetreibern" } });
            moduleLanguageStrings.Add(TechnologyWindowsServerAccessCategoryLockMemoryPrivilege, new Dictionary<string, string> { { strEnUs, "Lock pages in memory" }, { strEnGb, "Lock pages in memory" }, { strDeDe, "Sperren von Seiten im Speicher" } });
            moduleLanguageStrings.Add(TechnologyWindowsServerAccessCategoryMachineAccountPrivilege, new Dictionary<string, string> { { strEnUs, "Add workstations to domain" }, { strEnGb, "Add workstations to domain" }, { strDeDe, "Hinzufügen von Arbeitsstationen zur Domäne" } });
            moduleLanguageStrings.Add(TechnologyWindowsServerAccessCategoryManageVolumePrivilege, new Dictionary<string, string> { { strEnUs, "Perform volume maintenance tasks" }, { strEnGb, "Perform volume maintenance tasks" }, { strDeDe, "Ausführen von Volumewartungsaufgaben" } });
            moduleLanguageStrings.Add(TechnologyWindowsServerAccessCategoryNetworkLogonRight, new Dictionary<string, string> { { strEnUs, "Network-Access" }, { strEnGb, "Network-Access" }, { strDeDe, "Netzwerk-Zugriff" } });
            moduleLanguageStrings.Add(TechnologyWindowsServerAccessCategoryProfileSingleProcessPrivilege, new Dictionary<string, string> { { strEnUs, "Profile single process" }, { strEnGb, "Profile single process" }, { strDeDe, "Erstellen eines Profils für einen Einzelprozess" } });
            moduleLanguageStrings.Add(TechnologyWindowsServerAccessCategoryRelabelPrivilege, new Dictionary<string, string> { { strEnUs, "Modify an object label" }, { strEnGb, "Modify an object label" }, { strDeDe, "Verändern einer Objektbezeichnung" } });
            moduleLanguageStrings.Add(TechnologyWindowsServerAccessCategoryRemoteInteractiveLogonRight, new Dictionary<string, string> { { strEnUs, "Log on Remote Desktop" }, { strEnGb, "Log on Remote Desktop" }, { strDeDe, "Remotedesktop-Anmeldung" } });
            moduleLanguageStrings.Add(TechnologyWindowsServerAccessCategoryRemoteShutdownPrivilege, new Dictionary<string, string> { { strEnUs, "Force shutdown from a remote system" }, { strEnGb, "Force shutdown from a remote system" }, { strDeDe, "Erzwingen des Herunterfahrens von einem Remotesystem" } });
            moduleLanguageStrings.Add(TechnologyWindowsServerAccessCategoryRestorePrivilege, new Dictionary<string, string> { { strEnUs, "Restore files and directories" }, { strEnGb, "Restore files and directories" }, { strDeDe, "Wiederherstellen von Dateien und Verzeichnissen" } });
            moduleLanguageStrings.Add(TechnologyWindowsServerAccessCategorySecurityPrivilege, new Dictionary<string, string> { { strEnUs, "Manage auditing and security log" }, { strEnGb, "Manage auditing and security log" }, { strDeDe, "Verwalten von Überwachungs- und Sicherheitsprotokollen" } });
            moduleLanguageStrings.Add(TechnologyWindowsServerAccessCategoryServiceLogonRight, new Dictionary<string, string> { { strEnUs, "Log on as a service" }, { strEnGb, "Log on as a service" }, { strDeDe, "Anmelden als Dienst" } });
            moduleLanguageStrings.Add(TechnologyWindowsServerAccessCategoryShutdownPrivilege, new Dictionary<string, string> { { strEnUs, "Shut down the system" }, { strEnGb, "Shut down the system" }, { strDeDe, "Herunterfahren des Systems" } });
            moduleLanguageStrings.Add(TechnologyWindowsServerAccessCategorySyncAgentPrivilege, new Dictionary<string, string> { { strEnUs, "Synchronize directory service data" }, { strEnGb, "Synchronize directory service data" }, { strDeDe, "Synchronisieren von Verzeichnisdienstdaten" } });
            moduleLanguageStrings.Add(TechnologyWindowsServerAccessCategorySystemEnvironmentPrivilege, new Dictionary<string, string> { { strEnUs, "Modify firmware environment values" }, { strEnGb, "Modify firmware environment values" }, { strDeDe, "Verändern der Firmwareumgebungsvariablen" } });
            moduleLanguageStrings.Add(TechnologyWindowsServerAccessCategorySystemProfilePrivilege, new Dictionary<string, string> { { strEnUs, "Profile system performance" }, { strEnGb, "Profile system performance" }, { strDeDe, "Erstellen eines Profils der Systemleistung" } });
            moduleLanguageStrings.Add(TechnologyWindowsServerAccessCategorySystemtimePrivilege, new Dictionary<string, string> { { strEnUs, "Change the system time" }, { strEnGb, "Change the system time" }, { strDeDe, "Ändern der Systemzeit" } });
            moduleLanguageStrings.Add(TechnologyWindowsServerAccessCategoryTakeOwnershipPrivilege, new Dictionary<string, string> { { strEnUs, "Take ownership of files or other objects" }, { strEnGb, "Take ownership of files or other objects" }, { strDeDe, "Übernehmen des Besitzes bei Dateien und Objekten" } });
            moduleLanguageStrings.Add(TechnologyWindowsServerAccessCategoryTcbPrivilege, new Dictionary<string, string> { { strEnUs, "Act as part of the operating system" }, { strEnGb, "Act as part of the operating system" }, { strDeDe, "Einsetzen als Teil des Betriebssystems" } });
            moduleLanguageStrings.Add(TechnologyWindowsServerAccessCategoryTimeZonePrivilege, new Dictionary<string, string> { { strEnUs, "Change the time zone" }, { strEnGb, "Change the time zone" }, { strDeDe, "Ändern der Zeitzone" } });
            moduleLanguageStrings.Add(TechnologyWindowsServerAccessCategoryTrustedCredManAccessPrivilege, new Dictionary<string, string> { { strEnUs, "Access Credential Manager as a trusted caller" }, { strEnGb, "Access Credential Manager as a trusted caller" }, { strDeDe, "Auf Anmeldeinformationsverwaltung als vertrauenswürdiger Aufrufer zugreifen" } });
            moduleLanguageStrings.Add(TechnologyWindowsServerAccessCategoryUndockPrivilege, new Dictionary<string, string> { { strEnUs, "Remove computer from docking station" }, { strEnGb, "Remove computer from docking station" }, { strDeDe, "Entfernen des Computers von der Dockingstation" } });
           
            #endregion

            #region Seraphim.Extensions.AddinView

            #region TechnologyEntraIdAccessCategory

            // These are labels for the online directory operation categories. The single-line and
            // multi-line entries below build identical structures.
            moduleLanguageStrings.Add(TechnologyEntraIdAssignLicense, new Dictionary<string, string> { { strEnUs, "Assign a license" }, { strEnGb, "Assign a license" }, { strDeDe, "Eine Lizenz zuweisen" } });
            moduleLanguageStrings.Add(TechnologyEntraIdDelete, new Dictionary<string, string> { { strEnUs, "Delete object" }, { strEnGb, "Delete object" }, { strDeDe, "Objekt löschen" } });
            moduleLanguageStrings.Add(TechnologyEntraIdCreate, new Dictionary<string, string> { { strEnUs, "Create object" }, { strEnGb, "Create object" }, { strDeDe, "Objekt erstellen" } });
            moduleLanguageStrings.Add(TechnologyEntraIdRestore, new Dictionary<string, string> { { strEnUs, "Restore object" }, { strEnGb, "Restore object" }, { strDeDe, "Objekt wiederherstellen" } });
            moduleLanguageStrings.Add(TechnologyEntraIdEnable, new Dictionary<string, string> { { strEnUs, "Enable object" }, { strEnGb, "Enable object" }, { strDeDe, "Objekt aktivieren" } });
            moduleLanguageStrings.Add(TechnologyEntraIdDisable, new Dictionary<string, string> { { strEnUs, "Disable object" }, { strEnGb, "Disable object" }, { strDeDe, "Objekt sperren" } });
            moduleLanguageStrings.Add(TechnologyEntraIdInviteGuest, new Dictionary<string, string> { { strEnUs, "Invite guest" }, { strEnGb, "Invite guest" }, { strDeDe, "Gast einladen" } });
            moduleLanguageStrings.Add(TechnologyEntraIdCreateAsOwner, new Dictionary<string, string> { { strEnUs, "Create as owner" }, { strEnGb, "Create as owner" }, { strDeDe, "Als Besitzer erstellen" } });
            moduleLanguageStrings.Add(TechnologyEntraIdConvertExternalToInternalMemberUser, new Dictionary<string, string> { { strEnUs, "Convert external to internal member users" }, { strEnGb, "Convert external to internal member users" }, { strDeDe, "Externe zu internen Mitgliedern konvertieren" } });
            moduleLanguageStrings.Add(TechnologyEntraIdInvalidateAllRefreshTokens, new Dictionary<string, string> { { strEnUs, "Invalidate all refresh tokens" }, { strEnGb, "Invalidate all refresh tokens" }, { strDeDe, "Alle refresh token ungültig machen" } });
            moduleLanguageStrings.Add(TechnologyEntraIdReprocessLicenseAssignment, new Dictionary<string, string> { { strEnUs, "Reprocess license assignment" }, { strEnGb, "Reprocess license assignment" }, { strDeDe, "Lizenzzuteilung bearbeiten" } });
            moduleLanguageStrings.Add(TechnologyEntraIdGetPasswordSingleSignOnCredentials, new Dictionary<string, string> { { strEnUs, "Get password Single SignOn credentials" }, { strEnGb, "Get password Single SignOn credentials" }, { strDeDe, "Single-SignOn-Passwort erhalten" } });
            moduleLanguageStrings.Add(TechnologyEntraIdManagePasswordSingleSignOnCredentials, new Dictionary<string, string> { { strEnUs, "Manage password Single SignOn credentials" }, { strEnGb, "Manage password Single SignOn credentials" }, { strDeDe, "Single-SignOn-Passwörter verwalten" } });
            moduleLanguageStrings.Add(TechnologyEntraIdManage, new Dictionary<string, string> { { strEnUs, "Manage" }, { strEnGb, "Manage" }, { strDeDe, "Verwalten" } });
            moduleLanguageStrings.Add(TechnologyEntraIdActivateServicePlan, new Dictionary<string, string> { { strEnUs, "Activate service plan" }, { strEnGb, "Activate service plan" }, { strDeDe, "Service Plan aktivieren" } });
            moduleLanguageStrings.Add(TechnologyEntraIdCustom, new Dictionary<string, string> { { strEnUs, "Custom" }, { strEnGb, "Custom" }, { strDeDe, "Benutzerdefiniert" } });
            // These two permission-grant labels differ only in the role named after the colon.
            // They use separate identifiers, so each role can be labelled independently.
            moduleLanguageStrings.Add(TechnologyEntraIdManagePermissionGrantsForAllMicrosoftApplicationAdmin, new Dictionary<string, string>
            {
                {strEnUs, "Manage permission grants for all: Application-Admin" },
                {strEnGb, "Manage permission grants for all: Application-Admin" },
                {strDeDe, "Verwalten von Berechtigungs-Genehmigungen: Application-Admin"}
            });
            moduleLanguageStrings.Add(TechnologyEntraIdManagePermissionGrantsForAllMicrosoftCompanyAdmin, new Dictionary<string, string>
            {
                {strEnUs, "Manage permission grants for all: Company-Admin" },
                {strEnGb, "Manage permission grants for all: Company-Admin" },
                {strDeDe, "Verwalten von Berechtigungs-Genehmigungen: Company-Admin"}
            });
            // The multi-line layout stores the same three tag-to-text pairs as the one-line
            // entries. Only the source formatting differs.
            moduleLanguageStrings.Add(TechnologyEntraIdChangePassword, new Dictionary<string, string>
            {
                {strEnUs, "Change Password" },
                {strEnGb, "Change Password"},
                {strDeDe, "Passwort ändern" }
            });
            moduleLanguageStrings.Add(TechnologyEntraIdOwner, new Dictionary<string, string>
            {
                {strEnUs, "Owner"},
                {strEnGb, "Owner"},
                {strDeDe, "Besitzer"}
            });
            #endregion

            #region TechnologyEntraIdAnalyzerGuestUserInactive

            // The inactive guest-user texts are a name, a description, a hint with a fixed number
            // of days, a days label and a hint with slots.
            moduleLanguageStrings.Add(TechnologyEntraIdAnalyzerGuestUserInactiveName, new Dictionary<string, string> { { strEnUs, "Guest-User Inactive" }, { strEnGb, "Guest-User Inactive" }, { strDeDe, "Inaktive Gast-Benutzer" } });
            moduleLanguageStrings.Add(TechnologyEntraIdAnalyzerGuestUserInactiveDescription, new Dictionary<string, string> { { strEnUs, "Entra ID - Analyze all guest user if they have not been logged in for too long." }, { strEnGb, "Entra ID - Analyze all guest user if they have not been logged in for too long." }, { strDeDe, "Entra ID - Analysiere alle Gast-Benutzer, ob sie zu lange nicht angemeldet waren." } });
            // The number of days is literal text, and only {0}, the last logon time, is filled in.
            moduleLanguageStrings.Add(TechnologyEntraIdAnalyzerGuestUserInactiveHintOnlyLastLogon, new Dictionary<string, string> { { strEnUs, "Inactive for more then 30 days. Last logon time was {0}." }, { strEnGb, "Inactive for more then 30 days. Last logon time was {0}." }, { strDeDe, "Inaktiv seit mehr als 30 Tagen. Letzte Logon-Zeit war {0}." } });
            moduleLanguageStrings.Add(TechnologyEntraIdAnalyzerGuestUserInactiveDaysLabel, new Dictionary<string, string> { { strEnUs, "Maximum days allowed guest users not logged in" }, { strEnGb, "Maximum days allowed guest users not logged in" }, { strDeDe, "Maximale Anzahl an Tagen, die ein Gast-Benutzer nicht angemeldet war" } });
            moduleLanguageStrings.Add(TechnologyEntraIdAnalyzerGuestUserInactiveHint, new Dictionary<string, string> { { strEnUs, "Deactivate account of {0} because it has been inactive for more than {1} days. Last login: {2}" }, { strEnGb, "Deactivate account of {0} because it has been inactive for more than {1} days. Last login: {3}" }, { strDeDe, "Benutzerkonto von {0} deaktivieren, weil es seit mehr als {1} Tagen inaktiv ist. Letzte Anmeldung: {4}." } });

            #endregion

            #region TechnologyEntraIdAnalyzerRiskAssessmentAccountsGroupDescription

            // These are the label and description for the configuration group of online account
            // risk settings. Neither has slots, and the German description is shorter than the
            // English ones.
            moduleLanguageStrings.Add(TechnologyEntraIdAnalyzerRiskAssessmentAccountsGroupLabel, new Dictionary<string, string> { { strEnUs, "Online-Accounts risk assessment configuration" }, { strEnGb, "Online-Accounts risk assessment configuration" }, { strDeDe, "Konfiguration für das Risk-Assessment von Online-Konten" } });
            moduleLanguageStrings.Add(TechnologyEntraIdAnalyzerRiskAssessmentAccountsGroupDescription, new Dictionary<string, string> { { strEnUs, "Additional configuration parameters for the online account risk assessments." }, { strEnGb, "Additional configuration parameters for the online account risk assessments." }, { strDeDe, "Zusätzliche Einstellungen für Online-Konten." } });
            #endregion

            #region TechnologyEntraIdAnalyzerApplicationExpiringPassword

            // The expiring client-secret texts are a name, a description, a days label with a
            // literal 'x', and a hint with slots.
            moduleLanguageStrings.Add(TechnologyEntraIdAnalyzerApplicationExpiringPasswordName, new Dictionary<string, string> { { strEnUs, "Expiring Client Secrets" }, { strEnGb, "Expiring Client Secrets" }, { strDeDe, "Ablaufende Clientschlüssel" } });
            moduleLanguageStrings.Add(TechnologyEntraIdAnalyzerApplicationExpiringPasswordDescription, new Dictionary<string, string> { { strEnUs, "Entra ID - Analyze all app registrations for expiring client secrets." }, { strEnGb, "Entra ID - Analyze all app registrations for expiring client secrets." }, { strDeDe, "Entra ID - Analysiere alle Anwendungs-Registrierungen nach ablaufenden Clientschlüsseln." } });
            // The 'x' is plain text, not a slot, so no number of days is inserted into this label.
            moduleLanguageStrings.Add(TechnologyEntraIdAnalyzerApplicationExpiringPasswordDaysLabel, new Dictionary<string, string> { { strEnUs, "Client secret expires in x or less days" }, { strEnGb, "Client secret expires in x or less days" }, { strDeDe, "Clientschlüssel die in x oder weniger Tagen ablaufen" } });
            moduleLanguageStrings.Add(TechnologyEntraIdAnalyzerApplicationExpiringPasswordHint, new Dictionary<string, string> { { strEnUs, "A client secret of '{0}' expires in less than {1} days or has expired. Expire Date: {2}" }, { strEnGb, "A client secret of '{0}' expires in less than {1} days or has expired. Expire Date: {3}" }, { strDeDe, "Ein Clientschlüssel von '{0}' läuft in weniger als {1} Tagen ab oder ist schon abgelaufen. Ablaufdatum: {4}" } });
            #endregion

            #region TechnologyEntraIdAnalyzerUserOnlineOnly

            moduleLanguageStrings.Add(TechnologyEntraIdAnalyzerUserOnlineOnlyName, new Dictionary<string, string> { { strEnUs, "Cloud-Native User" }, { strEnGb, "Cloud-Native User" }, { strDeDe, "Cloud-Native Benutzer" } });
            moduleLanguageStrings.Add(TechnologyEntraIdAnalyzerUserOnlineOnlyDescription, new Dictionary<string, string> { { strEnUs, "Entra ID - Analyze all users which are not synced to an On-Prem AD." }, { strEnGb, "Entra ID - Analyze all users which are not synced to an On-Prem AD." }, { strDeDe, "Entra ID - Analysiere alle Benutzer, die nicht mit einem On-Prem-AD synchronisiert sind." } });
            // {0} is the account; a value U gives 'User account of U is not synchronized with an
            // On-Prem Active Directory.'.
            moduleLanguageStrings.Add(TechnologyEntraIdAnalyzerUserOnlineOnlyHint, new Dictionary<string, string> { { strEnUs, "User account of {0} is not synchronized with an On-Prem Active Directory." }, { strEnGb, "User account of {0} is not synchronized with an On-Prem Active Directory." }, { strDeDe, "Benutzer-Konto von {0} ist nicht mit einem On-Prem AD synchronisiert." } });
            #endregion

            #region TechnologyEntraIdAnalyzerUserOnlineOnlyInactive

            // The inactive cloud-only user texts are a name, a description and a days label, all
            // without slots.
            moduleLanguageStrings.Add(TechnologyEntraIdAnalyzerUserOnlineOnlyInactiveName, new Dictionary<string, string> { { strEnUs, "Inactive Cloud-Native User" }, { strEnGb, "Inactive Cloud-Native User" }, { strDeDe, "Inaktive Cloud-Native Benutzer" } });
            moduleLanguageStrings.Add(TechnologyEntraIdAnalyzerUserOnlineOnlyInactiveDescription, new Dictionary<string, string> { { strEnUs, "Entra ID - Analyze all inactive users which are not synchronized to an On-Prem AD." }, { strEnGb, "Entra ID - Analyze all inactive users which are not synchronized to an On-Prem-AD." }, { strDeDe, "Entra ID - Analysiere alle inaktiven Benutzer, die nicht mit einem On-Prem-AD synchronisiert sind." } });
            moduleLanguageStrings.Add(TechnologyEntraIdAnalyzerUserOnlineOnlyInactiveDaysLabel, new Dictionary<string, string> { { strEnUs, "Maximum days allowed online users not logged in" }, { strEnGb, "Maximum days allowed online users not logged in" }, { strDeDe, "Maximale Anzahl an Tagen, die ein Online-Benutzer nicht angemeldet war" } });
            #endregion

            #region TechnologyEntraIdAnalyzerGlobalAdminRoleMembers

            // These are the global administrator role membership texts. The allowed-members label
            // and description concern a list of accounts, and the hint counts the members outside
            // that list.
            moduleLanguageStrings.Add(TechnologyEntraIdAnalyzerGlobalAdminRoleMembersName, new Dictionary<string, string> { { strEnUs, "Global Administrators" }, { strEnGb, "Global Administrators" }, { strDeDe, "Globale Administratoren" } });
            moduleLanguageStrings.Add(TechnologyEntraIdAnalyzerGlobalAdminRoleMembersDescription, new Dictionary<string, string> { { strEnUs, "Entra ID - Analyze all Global Administrators." }, { strEnGb, "Entra ID - Analyze all Global Administrators." }, { strDeDe, "Entra ID - Analysiere alle Globalen Administratoren." } });
            moduleLanguageStrings.Add(TechnologyEntraIdAnalyzerGlobalAdminRoleMembersAllowedMembersLabel, new Dictionary<string, string> { { strEnUs, "List of allowed accounts for Global Admin Role" }, { strEnGb, "List of allowed accounts for Global Admin Role" }, { strDeDe, "Liste der zulässigen Benutzerkonten für die Globale Admin-Rolle" } });
            // {0} is the number of members not on the allowed list; 2 gives 'Remove 2 unallowed
            // members of Global Admin Role'.
            moduleLanguageStrings.Add(TechnologyEntraIdAnalyzerGlobalAdminRoleMembersHint, new Dictionary<string, string> { { strEnUs, "Remove {0} unallowed members of Global Admin Role" }, { strEnGb, "Remove {0} unallowed members of Global Admin Role" }, { strDeDe, "Entferne {0} unzulässige Mitglieder der Globalen Admin-Rolle" } });
            // The description shows the expected entry format with a sample user principal name.
            // It is display text only and has no slots.
            moduleLanguageStrings.Add(TechnologyEntraIdAnalyzerGlobalAdminRoleMembersAllowedMembersDescription, new Dictionary<string, string> { { strEnUs, "Accounts in format: user principal names, e.g. Anton.Admin@company.example" }, { strEnGb, "Accounts in format: User principal names, e.g. Anton.Admin@company.example" }, { strDeDe, "Benutzerkonten im Format: Benutzerprinzipalnamen, z.B. Anton.Admin@company.example" } });

            // These are the role best-practice texts: a name and description for the whole set,
            // then a Label and Hint pair for each rule. The rules cover the global admin count,
            // the privileged assignment count, group-only assignments and cloud-native accounts.
            moduleLanguageStrings.Add(TechnologyEntraIdAnalyzerRolesBestPracticesName, new Dictionary<string, string> { { strEnUs, "Entra ID Roles" }, { strEnGb, "Entra ID Roles" }, { strDeDe, "Entra-ID-Rollen" } });
            moduleLanguageStrings.Add(TechnologyEntraIdAnalyzerRolesBestPracticesDescription, new Dictionary<string, string>
                {
                    { strEnUs, "Entra ID - Best Practices for roles." },
                    { strEnGb, "Entra ID - Best Practices for roles." },
                    { strDeDe, "Entra ID - Best Practices für Rollen." }
                });
            moduleLanguageStrings.Add(TechnologyEntraIdAnalyzerRolesBestPracticesAllowedAdminCountLabel, new Dictionary<string, string>
                {
                    {
                        strEnUs,
                        "Number of allowed accounts for Global Admin Role"
                    },
                    {
                        strEnGb,
                        "Nummer of allowed accounts for Global Admin Role"
                    },
                    {
                        strDeDe,
                        "Anzahl der zulässigen Benutzerkonten für die Globale Admin-Rolle"
                    }
                });
            // This description repeats the label wording in en-US and German; values may repeat
            // across identifiers.
            moduleLanguageStrings.Add(TechnologyEntraIdAnalyzerRolesBestPracticesAllowedAdminCountDescription, new Dictionary<string, string>
                {
                    {
                        strEnUs,
                        "Number of allowed accounts for Global Admin Role"
                    },
                    {
                        strEnGb,
                        "Number of allowed accounts for Global Admin Role"
                    },
                    {
                        strDeDe,
                        "Anzahl der zulässigen Benutzerkonten für die Globale Admin-Rolle"
                    }
                });
            // There are two slots: {0} is the current number of global admins and {1} the allowed
            // number. The German sentence names {1} first and {0} second. Slots are matched by
            // index, so values 7 and 4 give '7 Global Admins. Allowed: 4' in English and a German
            // sentence that names 4 recommended and then 7 actual assignments.
            moduleLanguageStrings.Add(TechnologyEntraIdAnalyzerRolesBestPracticesGlobalAdminsHint, new Dictionary<string, string>
                {
                    {
                        strEnUs,
                        "{0} Global Admins. Allowed: {1}"
                    },
                    {
                        strEnGb,
                        "{0} Global Admins. Allowed: {1}"
                    },
                    {
                        strDeDe,
                        "Es sind nur bis zu {1} Zuweisungen zur Globalen Administrator-Rolle empfohlen. Aber es gibt {0} Zuweisungen."
                    }
                });
            // This label has no slots and names the rule on the number of privileged role
            // assignments.
            moduleLanguageStrings.Add(TechnologyEntraIdAnalyzerRolesBestPracticesAllowedPrivilegedAssignmentsLabel, new Dictionary<string, string>
                {
                    {
                        strEnUs,
                        "Number of allowed privileged role assignments"
                    },
                    {
                        strEnGb,
                        "Number of allowed privileged role assignments"
                    },
                    {
                        strDeDe,
                        "Anzahl der zulässigen privilegierten Rollen-Zuweisungen"
                    }
                });
            // There are three slots: {0} the role, {1} its assignment count and {2} the
            // tenant-wide threshold, with {2} first in every culture. The English texts are each
            // two literals joined with +, and the space before the join keeps '{1}' and
            // 'assignments.' apart.
            moduleLanguageStrings.Add(TechnologyEntraIdAnalyzerRolesBestPracticesPrivilegedAssignmentsHint, new Dictionary<string, string>
                {
                    {
                        strEnUs,
                        "In total there are more than {2} privileged role assignments in the tenant. Privileged role {0} has {1} " +
                        "assignments."
                    },
                    {
                        strEnGb,
                        "In total there are more than {2} privileged role assignments in the tenant. Privileged role {0} has {1} " +
                        "assignments."
                    },
                    {
                        strDeDe,
                        "Es gibt mehr als {2} privilegierte Rollenzuweisungen im Tenant. Privilegierte Rolle {0} hat {1} Zuweisungen."
                    }
                });
            // This label has no slots and names the rule that only groups should receive role
            // assignments.
            moduleLanguageStrings.Add(TechnologyEntraIdAnalyzerRolesBestPracticesOnlyUseGroupsForRoleAssignmentsLabel, new Dictionary<string, string>
                {
                    {
                        strEnUs,
                        "Only use groups for role assignments"
                    },
                    {
                        strEnGb,
                        "Only use groups for role assignments"
                    },
                    {
                        strDeDe,
                        "Verwende ausschließlich Gruppen für Rollen-Zuweisungen"
                    }
                });
            // {0} is the number of direct user role assignments. The German wording adds a
            // sentence recommending group assignments; each culture's text is stored
            // independently.
            moduleLanguageStrings.Add(TechnologyEntraIdAnalyzerRolesBestPracticesOnlyUseGroupsForRoleAssignmentsHint, new Dictionary<string, string>
                {
                    {
                        strEnUs,
                        "{0} direct user role assignments"
                    },
                    {
                        strEnGb,
                        "{0} direct user role assignments"
                    },
                    {
                        strDeDe,
                        "{0} direkte Rollenzuweisungen zu Benutzern. Diese sollten durch Zuweisungen zu Gruppen ersetzt werden."
                    }
                });
            // This label has no slots and names the rule that only cloud-native accounts should
            // receive role assignments.
            moduleLanguageStrings.Add(TechnologyEntraIdAnalyzerRolesBestPracticesOnpremAccountsRoleAssignmentsCountLabel, new Dictionary<string, string>
                {
                    {
                        strEnUs,
                        "Only use cloud native accounts for role assignments"
                    },
                    {
                        strEnGb,
                        "Only use cloud native accounts for role assignments"
                    },
                    {
                        strDeDe,
                        "Verwende ausschließlich Cloud-native Konten für Rollen-Zuweisungen"
                    }
                });
            // {0} counts role assignments to on-premises accounts. As with the group rule, the
            // German wording also names the replacement.
            moduleLanguageStrings.Add(TechnologyEntraIdAnalyzerRolesBestPracticesOnpremAccountsRoleAssignmentsCountHint, new Dictionary<string, string>
                {
                    {
                        strEnUs,
                        "{0} On-Prem account role assignments"
                    },
                    {
                        strEnGb,
                        "{0} On-Prem account role assignments"
                    },
                    {
                        strDeDe,
                        "{0} Rollen-Zuweisungen zu On-Prem Konten durch Cloud-Native Konten erstzen."
                    }
                });
            // Name and Description pairs for the individual best-practice checks follow:
            // privileged roles, the global administrator role, group role assignments and
            // cloud-native accounts.
            moduleLanguageStrings.Add(TechnologyEntraIdAnalyzerRolesBestPracticesPrivilegedName, new Dictionary<string, string> { { strEnUs, "Privileged Roles" }, { strEnGb, "Privileged Roles" }, { strDeDe, "Privilegierte Rollen" } });
            moduleLanguageStrings.Add(TechnologyEntraIdAnalyzerRolesBestPracticesPrivilegedDescription, new Dictionary<string, string>
                {
                    { strEnUs, "Entra ID - Best Practices for the number of privileged role assignments." },
                    { strEnGb, "Entra ID - Best Practices for the number of privileged role assignments." },
                    { strDeDe, "Entra ID - Best Practices für Anzahl an privilegierten Rollenzuweisungen." }
                });
            moduleLanguageStrings.Add(TechnologyEntraIdAnalyzerRolesBestPracticesGlobalAdminName, new Dictionary<string, string> { { strEnUs, "Global Administrator Role" }, { strEnGb, "Global Administrator Role" }, { strDeDe, "Globale Administrator-Rolle" } });
            moduleLanguageStrings.Add(TechnologyEntraIdAnalyzerRolesBestPracticesGlobalAdminDescription, new Dictionary<string, string>
                {
                    { strEnUs, "Entra ID - Best Practices for the number of global admins." },
                    { strEnGb, "Entra ID - Best Practices for the number of global admins." },
                    { strDeDe, "Entra ID - Best Practices für die Anzahl an Globalen Administratoren." }
                });
            moduleLanguageStrings.Add(TechnologyEntraIdAnalyzerRolesBestPracticesRoleGroupsName, new Dictionary<string, string> { { strEnUs, "Group Role Assignments" }, { strEnGb, "Group Role Assignments" }, { strDeDe, "Gruppen-Rollenzuweisungen" } });
            moduleLanguageStrings.Add(TechnologyEntraIdAnalyzerRolesBestPracticesRoleGroupsDescription, new Dictionary<string, string>
                {
                    {
                        strEnUs,
                        "Entra ID - Best Practices for using only groups for role assignments."
                    },
                    {
                        strEnGb,
                        "Entra ID - Best Practices for using only groups for role assignments."
                    },
                    {
                        strDeDe,
                        "Entra ID - Best Practices für die ausschließliche Nutzung von Gruppen für Rollenzuweisungen."
                    }
                });
            // This is the multi-line layout of a name entry; only the source formatting differs
            // from the single-line names above.
            moduleLanguageStrings.Add(TechnologyEntraIdAnalyzerRolesBestPracticesCloudNativeName, new Dictionary<string, string>
                {
                    { strEnUs, "Cloud Native Accounts Role Assignments" },
                    { strEnGb, "Cloud Native Accounts Role Assignments" },
                    { strDeDe, "Cloud-Native Konten Rollenzuweisungen" }
                });
            moduleLanguageStrings.Add(TechnologyEntraIdAnalyzerRolesBestPracticesCloudNativeDescription, new Dictionary<string, string>
                {
                    {
                        strEnUs,
                        "Entra ID - Best Practices for using only Cloud-Native accounts for role assignments."
                    },
                    {
                        strEnGb,
                        "Entra ID - Best Practices for using only Cloud-Native accounts for role assignments."
                    },
                    {
                        strDeDe,
                        "Entra ID - Best Practices für die ausschließliche Nutzung von Cloud-Native Konten für Rollenzweisungen."
                    }
                });
            #endregion

            #region TechnologyEntraIdAnalyzerApplicationInactive

            // The inactive-application texts are a name, a description, a days label, hints and
            // actions with slots, and labels for the never-logged-in check.
            moduleLanguageStrings.Add(TechnologyEntraIdAnalyzerApplicationInactiveName, new Dictionary<string, string> { { strEnUs, "Application Inactive" }, { strEnGb, "Application Inactive" }, { strDeDe, "Inaktive Anwendungen" } });
            moduleLanguageStrings.Add(TechnologyEntraIdAnalyzerApplicationInactiveDescription, new Dictionary<string, string> { { strEnUs, "Entra ID - Analyze all applications if they have not been logged in for too long." }, { strEnGb, "Entra ID - Analyze all applications if they have not been logged in for too long." }, { strDeDe, "Entra ID - Analysiere alle Anwendungen, ob sie zu lange nicht angemeldet waren." } });
            moduleLanguageStrings.Add(TechnologyEntraIdAnalyzerApplicationInactiveDaysLabel, new Dictionary<string, string> { { strEnUs, "Maximum days allowed for applications not logged in" }, { strEnGb, "Maximum days allowed for applications not logged in" }, { strDeDe, "Maximale Anzahl an Tagen, die eine Anwendung nicht angemeldet war" } });
            moduleLanguageStrings.Add(TechnologyEntraIdAnalyzerApplicationInactiveHint, new Dictionary<string, string> { { strEnUs, "Delete application {0} because it has been inactive for more than {1} days. Last login: {2}" }, { strEnGb, "Delete application {0} because it has been inactive for more than {1} days. Last login: {3}" }, { strDeDe, "Anwendung {0} löschen, weil sie seit mehr als {1} Tagen inaktiv ist. Letzte Anmeldung: {4}." } });
            moduleLanguageStrings.Add(TechnologyEntraIdAnalyzerApplicationExpiringPasswordAction, new Dictionary<string, string> { { strEnUs, "Delete application because a client secret of '{0}' expires in less than {1} days. Expire Date: {2}" }, { strEnGb, "Delete application because a client secret of '{0}' expires in less than {1} days. Expire Date: {3}" }, { strDeDe, "Anwendung löschen da ein Clientschlüssel von '{0}' in weniger als {1} Tagen abläuft. Ablaufdatum: {4}" } });
            moduleLanguageStrings.Add(TechnologyEntraIdAnalyzerApplicationInactiveHintTwo, new Dictionary<string, string> { { strEnUs, "Delete application {0} because it was created over {1} days ago and has never been logged in. Created on: {2}" }, { strEnGb, "Delete application {0} because it was created over {1} days ago and has never been logged in. Created on: {3}" }, { strDeDe, "Anwendung {0} löschen, weil sie vor mehr als {1} Tagen erstellt wurde und noch nie angemeldet war. Erstelldatum: {4}." } });
            moduleLanguageStrings.Add(TechnologyEntraIdAnalyzerApplicationExpiringPasswordActionTwo, new Dictionary<string, string> { { strEnUs, "Delete application because a client secret of '{0}' has expired. Expire Date: {1}" }, { strEnGb, "Delete application because a client secret of '{0}' has expired. Expire Date: {2}" }, { strDeDe, "Anwendung löschen da ein Clientschlüssel von '{0}' abgelaufen ist. Ablaufdatum: {3}" } });
            // This label has no slots and covers checking applications that have never logged in.
            // The next label names the allowed number of days since creation.
            moduleLanguageStrings.Add(TechnologyEntraIdAnalyzerApplicationInactiveCheckNeverLoggedInLabel, new Dictionary<string, string> { { strEnUs, "Check applications that have never logged in." }, { strEnGb, "Check applications that have never logged in." }, { strDeDe, "Überprüfe Anwedungen, die sich noch nie angemeldet haben" } });
            moduleLanguageStrings.Add(TechnologyEntraIdAnalyzerApplicationInactiveNeverLoggedInDaysLabel, new Dictionary<string, string> { { strEnUs, "Maximum number of days an application is allowed to have never logged in after it has been created." }, { strEnGb, "Maximum number of days an application is allowed to have never logged in after it has been created." }, { strDeDe, "Maximale Anzahl an Tagen, die eine Anwendung nach ihrer Erstellung nicht angemeldet war" } });
            moduleLanguageStrings.Add(TechnologyEntraIdAnalyzerGuestUserInactiveHintTwo, new Dictionary<string, string> { { strEnUs, "Deactivate account of {0} because it has been inactive for more than {1} days. The account was never logged in. Account created: {2}" }, { strEnGb, "Deactivate account of {0} because it has been inactive for more than {1} days. The account was never logged in. Account created: {3}" }, { strDeDe, "Benutzerkonto von {0} deaktivieren, weil es seit mehr als {1} Tagen inaktiv ist. Das Konto war noch nie angemeldet. Erstelldatum: {4}." } });

            #endregion

            #region TechnologyEntraIdAnalyzerSubscriptionExpiring

            moduleLanguageStrings.Add(TechnologyEntraIdAnalyzerSubscriptionExpiringName, new Dictionary<string, string> { { strEnUs, "Expring Subscriptions" }, { strEnGb, "Expiring Subscriptions" }, { strDeDe, "Ablaufende Abonnements" } });
            moduleLanguageStrings.Add(TechnologyEntraIdAnalyzerSubscriptionExpiringDescription, new Dictionary<string, string> { { strEnUs, "Entra ID - Expring Subscriptions" }, { strEnGb, "Entra ID - Expiring Subscriptions" }, { strDeDe, "Entra ID - Ablaufende Abonnements" } });
            // The 'x' is literal again, so this label describes a threshold in days without any
            // slot.
            moduleLanguageStrings.Add(TechnologyEntraIdAnalyzerSubscriptionExpiringDaysLabel, new Dictionary<string, string> { { strEnUs, "Subscription expires in x or less days" }, { strEnGb, "Subscription expires in x or less days" }, { strDeDe, "Abonnements die in x oder weniger Tagen ablaufen" } });
            moduleLanguageStrings.Add(TechnologyEntraIdAnalyzerSubscriptionExpiringHint, new Dictionary<string, string> { { strEnUs, "Subscription '{0}' expires in less than {1} days. Expiration Date: {2}" }, { strEnGb, "Subscription '{0}' expires in less than {1} days. Expiration Date: {3}" }, { strDeDe, "Abonnement '{0}' läuft in weniger als {1} Tagen ab. Ablaufdatum: {4}." } });
            #endregion

            #region TechnologyEntraIdAnalyzerUserOnPremInactive

            // The texts for inactive synchronized users are a name and a description, both without
            // slots.
            moduleLanguageStrings.Add(TechnologyEntraIdAnalyzerUserOnPremInactiveName, new Dictionary<string, string> { { strEnUs, "Inactive On-Prem User" }, { strEnGb, "Inactive On-Prem User" }, { strDeDe, "Inaktive OnPrem-Benutzer" } });
            moduleLanguageStrings.Add(TechnologyEntraIdAnalyzerUserOnPremInactiveDescription, new Dictionary<string, string> { { strEnUs, "Entra ID - Analyze all inactive users which are synchronized to an On-Prem AD." }, { strEnGb, "Entra ID - Analyze all inactive users which are synchronized to an On-Prem-AD." }, { strDeDe, "Entra ID - Analysiere alle inaktiven Benutzer, die mit einem On-Prem-AD synchronisiert sind." } });
            moduleLanguageStrings.Add(TechnologyEntraIdAnalyzerUserOnPremInactiveDaysLabel, new Dictionary<string, string> { { strEnUs, "Maximum days allowed on-prem users not logged in online" }, { strEnGb, "Maximum days allowed on-prem users not logged inonline " }, { strDeDe, "Maximale Anzahl an Tagen, die ein OnPrem-Benutzer nicht online angemeldet war" } });
            moduleLanguageStrings.Add(TechnologyEntraIdAnalyzerUserOnPremInactiveHintOne, new Dictionary<string, string> { { strEnUs, "Deactivate user account {0} because it was created over {1} days ago and has never been logged in. Created on: {2}" }, { strEnGb, "Deactivate user account {0} because it was created over {1} days ago and has never been logged in. Created on: {3}" }, { strDeDe, "Benutzerkonto {0} deaktivieren, weil es vor mehr als {1} Tagen erstellt wurde und noch nie angemeldet war. Erstelldatum: {4}." } });
        
            #endregion
        
            #endregion



            #endregion

            // {0} is the licensed maximum, so 500 gives 'The maximum number of 500 licensed modify
            // actions reached!'.
            moduleLanguageStrings.Add(TechnologyExceptionLicenseMaxActionCountExceeded, new Dictionary<string, string> { { strEnUs, "The maximum number of {0} licensed modify actions reached!" }, { strEnGb, "The maximum number of {0} licensed modify actions reached!" }, { strDeDe, "Die maximale Anzahl von {0} lizensierten Änderungsaktionen wurde erreicht!" } });
            // Each culture text is two literals joined with +, with a space at the end of the
            // first literal. The 2GB size is literal text, not a computed value.
            moduleLanguageStrings.Add(TechnologyExceptionReportOutOfMemory, new Dictionary<string, string>
            {
                {
                    strEnUs,
                    "The report exceeds the operating system's maximum memory size of 2GB. Please select different input data and display settings or use " +
                    "additional filters to reduce the report size."
                },
                {
                    strEnGb,
                    "The report exceeds the operating system's maximum memory size of 2GB. Please select different input data and display settings or use " +
                    "additional filters to reduce the report size."
                },
                {
                    strDeDe,
                    "Der Bericht überschreitet die maximale Speichergröße des Betriebssystems von 2GB. Bitte wählen Sie andere Eingabedaten und Anzeigeeinstellungen " +
                    "oder nutzen Sie weitere Filter, um die Berichtsgröße zu reduzieren."
                }
            });

            // These are result-code labels for modification outcomes, from success through
            // credential and access failures to a generic error. None has slots.
            moduleLanguageStrings.Add(TechnologyModifyResultCodeSuccess, new Dictionary<string, string> { { strEnUs, "Succeeded" }, { strEnGb, "Succeeded" }, { strDeDe, "Erfolgreich" } });
            moduleLanguageStrings.Add(TechnologyModifyResultCodeUserNameOrPasswordIncorrect, new Dictionary<string, string> { { strEnUs, "User name or password not correct" }, { strEnGb, "User name or password not correct" }, { strDeDe, "Benutzername oder Kennword nicht korrekt" } });
            moduleLanguageStrings.Add(TechnologyModifyResultCodeAccessDenied, new Dictionary<string, string> { { strEnUs, "Access denied" }, { strEnGb, "Access denied" }, { strDeDe, "Zugriff verweigert" } });
            moduleLanguageStrings.Add(TechnologyModifyResultCodeUriNotFound, new Dictionary<string, string> { { strEnUs, "The specified object was not found" }, { strEnGb, "The specified object was not found" }, { strDeDe, "Das angegebene Objekt wurde nicht gefunden." } });
            moduleLanguageStrings.Add(TechnologyModifyResultCodeScriptExecutionError, new Dictionary<string, string> { { strEnUs, "The specified script failed during execution" }, { strEnGb, "The specified script failed during execution" }, { strDeDe, "Das angegebene Skript schlug während der Ausführung fehl." } });
            moduleLanguageStrings.Add(TechnologyModifyResultCodeUnspecificError, new Dictionary<string, string> { { strEnUs, "Unspecific error" }, { strEnGb, "Unspecific error" }, { strDeDe, "Unspezifizierter Fehler" } });

            // Eight analysis status texts form a grid of three choices: progress or result, with
            // or without an analyzer status, and with or without a result count. Progress texts
            // start with {0} of {1}, and the result count and status take the following slots.
            // This one uses all four: 10, 50, 3 and S give '10 of 50 resources analyzed and 3
            // result(s) were found: S'.
            moduleLanguageStrings.Add(TechnologySystemResourceAnalysisProgressWithAnalyzerStatusWithResults, new Dictionary<string, string> { { strEnUs, "{0} of {1} resources analyzed and {2} result(s) were found: {3}" }, { strEnGb, "{0} of {1} resources analyzed and {2} result(s) were found: {3}" }, { strDeDe, "{0} von {1} Ressourcen analysiert und {2} Ergebniss(e) wurden gefunden: {3}" } });
            // This is progress without a status: three slots, namely done, total and results.
            moduleLanguageStrings.Add(TechnologySystemResourceAnalysisProgressNoAnalyzerStatusWithResults, new Dictionary<string, string> { { strEnUs, "{0} of {1} resources analyzed. {2} result(s) were found." }, { strEnGb, "{0} of {1} resources analyzed. {2} result(s) were found." }, { strDeDe, "{0} von {1} Ressourcen analysiert. Dabei wurden {2} Ergebniss(e) gefunden." } });
            // This is progress with a status but no result count: {2} is the status, placed after
            // 'analyzed: '.
            moduleLanguageStrings.Add(TechnologySystemResourceAnalysisProgressWithAnalyzerStatusNoResults, new Dictionary<string, string> { { strEnUs, "{0} of {1} resources analyzed: {2}" }, { strEnGb, "{0} of {1} resources analyzed: {2}" }, { strDeDe, "{0} von {1} Ressourcen analysiert: {2}" } });
            // This is the smallest progress form, with two slots: done and total.
            moduleLanguageStrings.Add(TechnologySystemResourceAnalysisProgressNoAnalyzerStatusNoResults, new Dictionary<string, string> { { strEnUs, "{0} of {1} resources analyzed." }, { strEnGb, "{0} of {1} resources analyzed." }, { strDeDe, "{0} von {1} Ressourcen analysiert." } });
            // The result texts drop the total, so each slot moves down by one compared with the
            // progress texts: here {0} is analysed, {1} results and {2} the status.
            moduleLanguageStrings.Add(TechnologySystemResourceAnalysisResultWithAnalyzerStatusWithResults, new Dictionary<string, string> { { strEnUs, "{0} resources analyzed and {1} result(s) were found: {2}" }, { strEnGb, "{0} resources analyzed and {1} result(s) were found: {2}" }, { strDeDe, "{0} Ressourcen analysiert und {1} Ergebniss(e) wurden gefunden: {2}" } });
            moduleLanguageStrings.Add(TechnologySystemResourceAnalysisResultNoAnalyzerStatusWithResults, new Dictionary<string, string> { { strEnUs, "{0} resources analyzed and {1} result(s) were found." }, { strEnGb, "{0} resources analyzed and {1} result(s) were found." }, { strDeDe, "{0} Ressourcen analysiert und {1} Ergebniss(e) wurden gefunden." } });
            // This is a result with a status but no count: {0} analysed and {1} the status.
            moduleLanguageStrings.Add(TechnologySystemResourceAnalysisResultWithAnalyzerStatusNoResults, new Dictionary<string, string> { { strEnUs, "{0} resources analyzed: {1}" }, { strEnGb, "{0} resources analyzed: {1}" }, { strDeDe, "{0} Ressourcen analysiert: {1}" } });
            // This is the smallest result form, with one slot: the analysed count.
            moduleLanguageStrings.Add(TechnologySystemResourceAnalysisResultNoAnalyzerStatusNoResults, new Dictionary<string, string> { { strEnUs, "{0} resources analyzed." }, { strEnGb, "{0} resources analyzed." }, { strDeDe, "{0} Ressourcen analysiert." } });
        }
        #region Vars

        /// <summary>
        /// These culture tags are the inner dictionary keys, in language-region form. The default
        /// comparer matches string keys ordinally and case-sensitively, so a lookup must pass
        /// 'en-US' with exactly this casing.
        /// </summary>
        private const string strEnUs = "en-US";
        /// <summary>
        /// British English has its own tag, so its entries can differ from en-US, as the spelling
        /// in some texts does.
        /// </summary>
        private const string strEnGb = "en-GB";
        /// <summary>
        /// The German tag is the only non-English culture among the three keys used in this table.
        /// </summary>
        private const string strDeDe = "de-DE";

        #endregion
    }
}
