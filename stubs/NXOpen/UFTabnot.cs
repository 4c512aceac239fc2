// Stand-in for NX's NXOpen.dll: the UF calls on tabular notes and part lists (NXOpen.UF.UFTabnot,
// UFPlist). A tabular note is an NXOpen.Annotations.Table; its data are plain child elements:
//
//   <Table id="40" partList="true">       partList="true" makes the table a part list
//     <Section note="41">                 a section; note= the id of the annotation that draws it
//       <Row header="true">               a header row (header="false" or none: a body row)
//         <Cell text="PC NO"/>            a cell and its (evaluated) text
//         <Cell text="PART NAME"/>
//       </Row>
//       <Row><Cell text="1"/><Cell text="BOLT"/></Row>
//     </Section>
//   </Table>
//
// Header rows and body rows are numbered apart, each over all sections in order. Columns are
// numbered from 0 to the largest number of cells in a row; the cell of a row and a column is the
// row's cell of the column's number. Rows, columns and cells are transient tagged objects.
namespace NXOpen.UF
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml.Linq;
    using NXOpen.Annotations;

    public class UFTabnot
    {
        static Table TableOf(Tag table) => UFModel.Object<Table>(table);

        static IEnumerable<XElement> Rows(Table table) => table.Data.Elements("Section").Elements("Row");

        static IEnumerable<XElement> Rows(Table table, bool header) =>
            Rows(table).Where(r => ((bool?)r.Attribute("header") ?? false) == header);

        static Tag RowTag(Table table, bool header, int n) => UFModel.Item(Rows(table, header).ElementAt(n), table.Home).Tag;

        public void AskNmSections(Tag table, ref int count) => count = TableOf(table).Data.Elements("Section").Count();

        /// <summary>The annotation that draws the section; Tag.Null when it names none.</summary>
        public void AskNthSection(Tag table, int n, ref Tag section)
        {
            var t = TableOf(table);
            uint? note = (uint?)t.Data.Elements("Section").ElementAt(n).Attribute("note");
            section = note == null ? Tag.Null : UFModel.TagOf(t.Home.Find(note.Value));
        }

        public void AskNmRows(Tag table, ref int count) => count = Rows(TableOf(table), false).Count();

        public void AskNthRow(Tag table, int n, ref Tag row) => row = RowTag(TableOf(table), false, n);

        public void AskNmHeaderRows(Tag table, ref int count) => count = Rows(TableOf(table), true).Count();

        public void AskNthHeaderRow(Tag table, int n, ref Tag row) => row = RowTag(TableOf(table), true, n);

        public void AskNmColumns(Tag table, ref int count) =>
            count = Rows(TableOf(table)).Select(r => r.Elements("Cell").Count()).DefaultIfEmpty(0).Max();

        public void AskNthColumn(Tag table, int n, ref Tag column)
        {
            var t = TableOf(table);
            column = UFModel.Item(t.Data, t.Home, n).Tag;
        }

        /// <summary>The row's cell of the column's number; Tag.Null when the row has fewer cells.</summary>
        public void AskCellAtRowCol(Tag row, Tag column, ref Tag cell)
        {
            var r = UFModel.Object(row);
            var element = r.Data.Elements("Cell").ElementAtOrDefault(UFModel.IndexOf(column));
            cell = element == null ? Tag.Null : UFModel.Item(element, r.Home).Tag;
        }

        public void AskEvaluatedCellText(Tag cell, out string text) => text = UFModel.Object(cell).Get("text", "");
    }

    public class UFPlist
    {
        /// <summary>The part lists of the display part: its tables with partList="true".</summary>
        public void AskTags(out Tag[] tags, out int count)
        {
            tags = Session.GetSession().Parts.Display.All<Table>().Where(t => t.GetBool("partList")).Select(t => t.Tag).ToArray();
            count = tags.Length;
        }
    }
}
