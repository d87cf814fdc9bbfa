/*
 * Scores an AutoCAD drawing for a registered section by counting references to block definitions
 * whose names appear in a fixed list or start with a fixed prefix. It also adds fixed bonuses when
 * two particular entries exist in the named-objects dictionary. RegisterSection passes
 * CountBlockReferences to Sections.Register as the scoring delegate, together with a license
 * check. Any input that is not a Database, and any exception, gives a score of 0.
 */
using System;

using App.Transactions;

using Resources;

using Obvovio.Core.Licensing;

using Obvovio.Core.Support;



namespace AcadPropertyBridge;



internal static class BlockCounter

{

    internal const string Id = "vn";



    internal static void Initialize() { RibbonBuilder.BuildRibbon(); Obvovio.Acad.SectionRibbon.Start(); }



    internal static void RegisterSection()

    {

        // The license delegate is a lambda, so LicenseManager.Current.Allowed is read again each
        // time the host calls it and is not captured at registration.
        Sections.Register(StringTable.StringAt98(), StringTable.tb(), StringTable.StringAt307(), Array.Empty<string>(), static source => CountBlockReferences(source), static () => LicenseManager.Current.Allowed);

    }



    /// <summary>
    /// Worked example: the first dictionary entry is present (+10), the second is present (+5), and
    /// one matching dynamic block has 3 direct references plus an anonymous variant with 2
    /// references, giving 10 + 5 + 3 + 2 = 20.
    /// </summary>
    internal static int CountBlockReferences(object source)

    {

        try

        {

            if (source is not Autodesk.AutoCAD.DatabaseServices.Database database)

            {

                return 0;

            }



            var count = 0;

            using (var transaction = database.TransactionManager.StartOpenCloseTransaction())

            using (TransactionScopes.CreateCommitScope(transaction))

            {

                var namedObjects = (Autodesk.AutoCAD.DatabaseServices.DBDictionary)transaction.GetObject(database.NamedObjectsDictionaryId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);

                // The +10 applies only when the entry both exists and opens as a DBDictionary,
                // while the entry checked at 78 earns +5 just by existing.
                if (namedObjects.Contains(StringTable.StringAt238()) && transaction.GetObject(namedObjects.GetAt(StringTable.StringAt238()), Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) is Autodesk.AutoCAD.DatabaseServices.DBDictionary)

                {

                    count += 10;

                }



                if (namedObjects.Contains(StringTable.PK()))

                {

                    count += 5;

                }



                foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId blockId in (Autodesk.AutoCAD.DatabaseServices.SymbolTable)transaction.GetObject(database.BlockTableId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead))

                {

                    var record = (Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)transaction.GetObject(blockId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);

                    // Layouts, anonymous blocks and xref-sourced blocks are skipped, so only named
                    // definitions in this drawing are matched by name.
                    if (!record.IsLayout && !record.IsAnonymous && !record.IsFromExternalReference && IsCountedBlockName(record.Name))

                    {

                        // The first argument to GetBlockReferenceIds asks for direct references
                        // only, so nested insertions inside other blocks are not counted here.
                        count += record.GetBlockReferenceIds(true, false).Count;

                        // Inserts of a dynamic block that have been changed live under anonymous
                        // block records, so their references are added to the parent's count.
                        if (record.IsDynamicBlock)

                        {

                            foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId anonymousId in record.GetAnonymousBlockIds())

                            {

                                count += ((Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)transaction.GetObject(anonymousId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead)).GetBlockReferenceIds(true, false).Count;

                            }

                        }

                    }

                }



                transaction.Commit();

                return count;

            }

        }

        catch

        {
            // Any failure yields 0, which callers cannot tell apart from a drawing with no
            // matches.
            return 0;
        }

    }



    private static readonly string[] Names = [StringTable.MW(), StringTable.Mx(), StringTable.MV(), StringTable.Mv(), StringTable.MU(), StringTable.MY(), StringTable.PA(), StringTable.Pa(), StringTable.tC(), StringTable.GetString859(), StringTable.Mt(), StringTable.MT(), StringTable.Mw(), StringTable.Mu()];

    private static readonly string[] Prefixes = [StringTable.PD(), StringTable.tc()];



    /// <summary>
    /// Exact names are checked first, then prefixes, both ignoring case, and the first hit returns
    /// true.
    /// </summary>
    private static bool IsCountedBlockName(string? name)

    {

        foreach (var candidate in Names)
        {

            if (string.Equals(name, candidate, StringComparison.OrdinalIgnoreCase))

            {

                return true;

            }

        }



        foreach (var prefix in Prefixes)
        {

            if (name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))

            {

                return true;

            }

        }



        return false;

    }

}
