/*
 * Loads concepts, each concept's fields, and sections from LexiconDataAccess into static
 * dictionaries keyed by code, then serves display names from them. Build must run before any Get
 * method, because the dictionaries stay null until then. An unknown code makes the dictionary
 * indexer throw KeyNotFoundException.
 */
using Core.Data;

namespace Core.Lang;

public static class Lexicon
{
    /// <summary>
    /// Keyed by conceptcode; when two concepts share a code, the later one overwrites the earlier.
    /// </summary>
    private static Dictionary<string, LexiconConcept> _Concepts;
    private static Dictionary<string, LexiconSection> _Sections;

    public static void Build()
    {
        _Concepts = new Dictionary<string, LexiconConcept>();
        LexiconDataAccess.GetConcepts().ForEach(AddConcept);

        _Sections = new Dictionary<string, LexiconSection>();
        LexiconDataAccess.GetSections().ForEach(section => _Sections[section.sectioncode] = section);
    } // Build ()

    private static void AddConcept(LexiconConcept concept)
    {
        _Concepts[concept.conceptcode] = concept;
        // Replaces any fields the loaded object already had before filling it.
        concept.fields = new Dictionary<string, LexiconField>();

        // Fields are fetched by cfconceptid but stored under fieldcode.
        LexiconDataAccess.GetFields(concept.cfconceptid).ForEach(field => _Concepts[concept.conceptcode].fields[field.fieldcode] = field);
    } // AddConcept ()

    public static string GetConcept(string conceptCode)
        => GetConcept(conceptCode, true, false);

    public static string GetConcept(string conceptCode, bool singular)
        => GetConcept(conceptCode, singular, false);

    /// <summary>
    /// Picks one of four name columns; for example, (code, false, true) returns
    /// conceptnameabbvplural.
    /// </summary>
    public static string GetConcept(string conceptCode, bool singular, bool abbrev)
    {
        if (abbrev)
        {
            if (singular)
                return _Concepts[conceptCode].conceptnameabbv;

            return _Concepts[conceptCode].conceptnameabbvplural;
        }

        if (singular)
            return _Concepts[conceptCode].conceptname;

        return _Concepts[conceptCode].conceptnameplural;
    } // GetConcept ()

    public static string GetField(string conceptCode, string fieldCode)
        => GetField(conceptCode, fieldCode, false);

    public static string GetField(string conceptCode, string fieldCode, bool abbrev)
    {
        if (abbrev)
            return _Concepts[conceptCode].fields[fieldCode].fieldnameabbv;

        return _Concepts[conceptCode].fields[fieldCode].fieldname;
    } // GetField ()

    public static string GetSection(string sectionCode)
        => _Sections[sectionCode].sectionname;
} // Lexicon
