/*
 * Visits every text element of a WPF flow document that matches a requested type, depth first,
 * through mutually recursive ForEach overloads, one per collection kind. Each overload tests every
 * item against TTextElement and calls the action on a match. It then hands the item's children to
 * the matching overload: blocks of sections, list items and cells, inlines of paragraphs and
 * spans, rows of row groups, and cells of rows.
 */
using System;
using System.Collections.Generic;
using System.Windows.Documents;

namespace Elderen.ApplicationControl.RalleMex.Extensions
{
    public static class DocumentExtensions
    {
        /// <summary>
        /// Walks a flow document depth first, calling the action on an element before visiting its
        /// children. An element matches when its runtime type is TTextElement or derives from it,
        /// so with TTextElement = Block every Paragraph is passed.
        /// </summary>
        public static void ForEach<TTextElement>(this IEnumerable<Block> blocks, Action<TTextElement> action) where TTextElement : TextElement
        {
            foreach (var block in blocks)
            {
                // The runtime type is tested, so a walk over Blocks still passes each Paragraph to
                // an action that expects Paragraph, and the cast never yields null here.
                if (typeof(TTextElement).IsAssignableFrom(block.GetType()))
                {
                    action(block as TTextElement);
                }

                // Only these four block kinds are descended into. Other blocks, such as a
                // BlockUIContainer, can still match, but their content is not walked.
                if (block is Section section)
                {
                    section.Blocks.ForEach(action);
                }
                else if (block is Paragraph paragraph)
                {
                    paragraph.Inlines.ForEach(action);
                }
                else if (block is List list)
                {
                    list.ListItems.ForEach(action);
                }
                else if (block is Table table)
                {
                    // A table is walked through three levels, row groups, rows and cells, before
                    // reaching blocks again, and each level is offered to the action too.
                    table.RowGroups.ForEach(action);
                }
            }
        }

        public static void ForEach<TTextElement>(this IEnumerable<TableRowGroup> rowGroups, Action<TTextElement> action) where TTextElement : TextElement
        {
            foreach (var rowGroup in rowGroups)
            {
                if (typeof(TTextElement).IsAssignableFrom(rowGroup.GetType()))
                {
                    action(rowGroup as TTextElement);
                }
                rowGroup.Rows.ForEach(action);
            }
        }

        public static void ForEach<TTextElement>(this IEnumerable<TableRow> rows, Action<TTextElement> action) where TTextElement : TextElement
        {
            foreach (var row in rows)
            {
                if (typeof(TTextElement).IsAssignableFrom(row.GetType()))
                {
                    action(row as TTextElement);
                }
                row.Cells.ForEach(action);
            }
        }

        public static void ForEach<TTextElement>(this IEnumerable<TableCell> tableCells, Action<TTextElement> action) where TTextElement : TextElement
        {
            foreach (var tableCell in tableCells)
            {
                if (typeof(TTextElement).IsAssignableFrom(tableCell.GetType()))
                {
                    action(tableCell as TTextElement);
                }
                tableCell.Blocks.ForEach(action);
            }
        }

        public static void ForEach<TTextElement>(this IEnumerable<ListItem> listItems, Action<TTextElement> action) where TTextElement : TextElement
        {
            foreach (var listItem in listItems)
            {
                if (typeof(TTextElement).IsAssignableFrom(listItem.GetType()))
                {
                    action(listItem as TTextElement);
                }
                listItem.Blocks.ForEach(action);
            }
        }

        public static void ForEach<TTextElement>(this IEnumerable<Inline> inlines, Action<TTextElement> action) where TTextElement : TextElement
        {
            foreach (var inline in inlines)
            {
                if (typeof(TTextElement).IsAssignableFrom(inline.GetType()))
                {
                    action(inline as TTextElement);
                }

                // Only Span and its subclasses, such as Bold and Hyperlink, are descended into.
                // Other inlines, such as a Run, are offered to the action but not walked.
                if (inline is Span span)
                {
                    span.Inlines.ForEach(action);
                }
            }
        }
    }
}
