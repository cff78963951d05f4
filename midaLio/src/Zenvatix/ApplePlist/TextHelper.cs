/*
 * Reads and writes fields of keyed-archive plists for remote text input, and builds the two
 * outgoing request archives. Each reader first resolves the $top dict and the $objects array, then
 * follows PlistUid indices from one object to the next until it reaches the target value.
 * BuildText lays out its table so that GetTextItem's path ($top.textOperations to keyboardOutput
 * to insertionText) lands on the inserted text, which lets SetTextValue rewrite that string in
 * place. ReplaceText keeps the same UUID and class entries but moves the text under textToAssert.
 */
using System;

namespace Zenvatix.ApplePlist;

/// <summary>
/// Small helpers over the RTIKeyedArchiver graph used for remote text input.
///
/// The plist is a flat object table of <see cref="PlistItem{T}"/> /
/// <see cref="PlistDict"/> / <see cref="PlistArray"/> / <see cref="PlistUid"/>
/// values; this pulls the commonly needed pieces (input text, session id)
/// out without each caller walking the table by hand.
/// </summary>
internal static class TextHelper
{
    /// <summary>The context-before-input string of a text session plist.</summary>
    public static string GetTextContext(Plist plist)
    {
        PlistDict? top = plist["$top"] as PlistDict;
        PlistArray? objects = plist["$objects"] as PlistArray;
        // Only these two top-level keys get the explicit message; a later link that is not of the
        // expected type makes the as-cast yield null, and the following member access throws a
        // NullReferenceException instead.
        if (top == null || objects == null)
        {
            throw new Exception("Not a text plist");
        }
        // Two hops lead to the target: the documentState UID picks a dict in $objects, and its
        // docSt UID picks a second dict, whose contextBeforeInput UID then indexes the string
        // itself.
        PlistDict? docSt = objects[(top["documentState"] as PlistUid)!.Index] as PlistDict;
        PlistDict? docStCap = objects[(docSt!["docSt"] as PlistUid)!.Index] as PlistDict;
        int contextIndex = (docStCap!["contextBeforeInput"] as PlistUid)!.Index;
        return (objects[contextIndex] as PlistItem<string>)!.Value;
    }

    /// <summary>Plain inserted-text value of a text operations plist.</summary>
    public static string GetTextValue(Plist plist)
    {
        return GetTextItem(plist).Value;
    }

    /// <summary>
    /// Assigns through the item object returned by GetTextItem, so the change lands in the passed
    /// plist's own object table; no entries are added or renumbered.
    /// </summary>
    public static void SetTextValue(Plist plist, string value)
    {
        GetTextItem(plist).Value = value;
    }

    private static PlistItem<string> GetTextItem(Plist plist)
    {
        PlistDict? top = plist["$top"] as PlistDict;
        PlistArray? objects = plist["$objects"] as PlistArray;
        if (top == null || objects == null)
        {
            throw new Exception("Not a text plist");
        }
        PlistDict? textOperations = objects[(top["textOperations"] as PlistUid)!.Index] as PlistDict;
        PlistDict? keyboardOutputCap = objects[(textOperations!["keyboardOutput"] as PlistUid)!.Index] as PlistDict;
        int insertionIndex = (keyboardOutputCap!["insertionText"] as PlistUid)!.Index;
        // Returns the item object rather than its string, so that SetTextValue can assign Value on
        // the very entry stored in $objects.
        return (objects[insertionIndex] as PlistItem<string>)!;
    }

    /// <summary>The session id carried by a text plist.</summary>
    public static byte[] GetSessionId(Plist plist)
    {
        PlistDict? top = plist["$top"] as PlistDict;
        PlistArray? objects = plist["$objects"] as PlistArray;
        if (top == null || objects == null)
        {
            throw new Exception("Not a text plist");
        }
        // The session UUID is stored as an archived NSUUID dict whose NS.uuidbytes entry holds the
        // data blob.
        int sessionIndex = (top["sessionUUID"] as PlistUid)!.Index;
        // The archives built below reference the UUID through targetSessionUUID on the operations
        // object, whereas this reads a sessionUUID key straight from $top.
        return ((objects[sessionIndex] as PlistDict)!["NS.uuidbytes"] as PlistData)!.Data;
    }

    /// <summary>
    /// Builds a remote-text-input request that inserts <paramref name="text"/>
    /// into the session identified by <paramref name="uuid"/>.
    /// </summary>
    public static Plist BuildText(byte[] uuid, string text)
    {
        // Each PlistUid is a zero-based position in $objects: 0 is the $null placeholder, 1 the
        // RTITextOperations instance (class at 7), 2 the TIKeyboardOutput instance (class at 4), 3
        // the text, and 5 the NSUUID holding uuid (class at 6). Inserting or reordering an entry
        // means renumbering every PlistUid that points past it.
        return new Plist
        {
            ["$version"] = new PlistItem<int>(100000),
            ["$archiver"] = new PlistItem<string>("RTIKeyedArchiver"),
            ["$top"] = new PlistDict { { "textOperations", new PlistUid(1) } },
            ["$objects"] = new PlistArray
            {
                new PlistItem<string>("$null"),
                new PlistDict
                {
                    { "keyboardOutput", new PlistUid(2) },
                    { "$class", new PlistUid(7) },
                    { "targetSessionUUID", new PlistUid(5) },
                },
                new PlistDict
                {
                    { "insertionText", new PlistUid(3) },
                    { "$class", new PlistUid(4) },
                },
                new PlistItem<string>(text),
                new PlistDict
                {
                    { "$classname", new PlistItem<string>("TIKeyboardOutput") },
                    { "$classes", new PlistArray
                        {
                            new PlistItem<string>("TIKeyboardOutput"),
                            new PlistItem<string>("NSObject"),
                        }
                    },
                },
                new PlistDict
                {
                    { "NS.uuidbytes", new PlistData(uuid) },
                    { "$class", new PlistUid(6) },
                },
                new PlistDict
                {
                    { "$classname", new PlistItem<string>("NSUUID") },
                    { "$classes", new PlistArray
                        {
                            new PlistItem<string>("NSUUID"),
                            new PlistItem<string>("NSObject"),
                        }
                    },
                },
                new PlistDict
                {
                    { "$classname", new PlistItem<string>("RTITextOperations") },
                    { "$classes", new PlistArray
                        {
                            new PlistItem<string>("RTITextOperations"),
                            new PlistItem<string>("NSObject"),
                        }
                    },
                },
            },
        };
    }

    /// <summary>
    /// Builds the "replace a field's existing text" request. Same archive
    /// shape as <see cref="BuildText"/>, but the text is carried as
    /// <c>textToAssert</c> in place of <c>insertionText</c>.
    /// </summary>
    public static Plist ReplaceText(byte[] uuid, string text)
    {
        // Here index 2 is a keyboardOutput object with only a $class link (to 3), the text sits at
        // 4 under textToAssert, and 5 to 7 match BuildText; with no insertionText key,
        // GetTextItem's path does not reach this text.
        return new Plist
        {
            ["$version"] = new PlistItem<int>(100000),
            ["$archiver"] = new PlistItem<string>("RTIKeyedArchiver"),
            ["$top"] = new PlistDict { { "textOperations", new PlistUid(1) } },
            ["$objects"] = new PlistArray
            {
                new PlistItem<string>("$null"),
                new PlistDict
                {
                    { "$class", new PlistUid(7) },
                    { "targetSessionUUID", new PlistUid(5) },
                    { "keyboardOutput", new PlistUid(2) },
                    { "textToAssert", new PlistUid(4) },
                },
                new PlistDict
                {
                    { "$class", new PlistUid(3) },
                },
                new PlistDict
                {
                    { "$classname", new PlistItem<string>("TIKeyboardOutput") },
                    { "$classes", new PlistArray
                        {
                            new PlistItem<string>("TIKeyboardOutput"),
                            new PlistItem<string>("NSObject"),
                        }
                    },
                },
                new PlistItem<string>(text),
                new PlistDict
                {
                    { "NS.uuidbytes", new PlistData(uuid) },
                    { "$class", new PlistUid(6) },
                },
                new PlistDict
                {
                    { "$classname", new PlistItem<string>("NSUUID") },
                    { "$classes", new PlistArray
                        {
                            new PlistItem<string>("NSUUID"),
                            new PlistItem<string>("NSObject"),
                        }
                    },
                },
                new PlistDict
                {
                    { "$classname", new PlistItem<string>("RTITextOperations") },
                    { "$classes", new PlistArray
                        {
                            new PlistItem<string>("RTITextOperations"),
                            new PlistItem<string>("NSObject"),
                        }
                    },
                },
            },
        };
    }
}
