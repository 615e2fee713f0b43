using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using System.Text;
using System.Windows;
using System.Windows.Documents;
using Elderen.ApplicationControl.RalleMex.Extensions;
using Elderen.Diagnostics;

namespace Elderen.ApplicationControl.RalleMex.Helper
{
    // This contains functions that would be useful to call in XAML.
    // This primarily allows you bind Data Providers to things like MetadataValues
    // or Section Formatting with Values from MetadataValues.
    public class MetadataHelper
    {
        // Storage for original XAML. Used for resetting the section.
        private string _originalXaml;

        public MetadataHelper()
        {
        }

        // Used to get a value for a specific XName.
        public string GetMetadataValue(string XName)
        {
            return ((App)Application.Current).GetApprovalMetadataValue(XName);
        }

        // The Substitution functions work like String Format Substitution:
        // each {n} in the section is replaced with the metadata value named by the n-th argument.
        public Section GetMetadataFormattedSection(Section inputSection, string arg1)
        {
            return GetMetadataFormattedSectionWithArgs(inputSection, new[] { arg1 });
        }

        public Section GetMetadataFormattedSection(Section inputSection, string arg1, string arg2)
        {
            return GetMetadataFormattedSectionWithArgs(inputSection, new[] { arg1, arg2 });
        }

        public Section GetMetadataFormattedSection(Section inputSection, string arg1, string arg2, string arg3)
        {
            return GetMetadataFormattedSectionWithArgs(inputSection, new[] { arg1, arg2, arg3 });
        }

        public Section GetMetadataFormattedSection(Section inputSection, string arg1, string arg2, string arg3, string arg4)
        {
            return GetMetadataFormattedSectionWithArgs(inputSection, new[] { arg1, arg2, arg3, arg4 });
        }

        /// <summary>
        /// With no arguments the section is returned untouched, not reformatted.
        /// </summary>
        private Section GetMetadataFormattedSectionWithArgs(Section inputSection, string[] args)
        {
            if (args.Length > 0)
            {
                var strings = new List<string>(args.Length);
                foreach (var arg in args)
                {
                    strings.Add(((App)Application.Current).GetApprovalMetadataValue(arg));
                }
                return GetFormattedSectionWithArgs(inputSection, strings.ToArray());
            }
            else
            {
                return inputSection;
            }
        }

        private Section GetFormattedSectionWithArgs(Section inputSection, string[] args)
        {
            try
            {
                var range = new System.Windows.Documents.TextRange(inputSection.ContentStart, inputSection.ContentEnd);

                // Save the Original off if we don't have anything.
                if (string.IsNullOrEmpty(_originalXaml))
                {
                    using (var stringStream = new MemoryStream())
                    {
                        range.Save(stringStream, DataFormats.Xaml);
                        _originalXaml = Encoding.UTF8.GetString(stringStream.ToArray());
                    }
                }

                // Placeholders are replaced in the saved template, not the current content, so
                // earlier substituted values never get replaced twice.
                var xaml = GetFormattedString(_originalXaml, args);

                using (var input = new MemoryStream(Encoding.UTF8.GetBytes(xaml)))
                {
                    range.Load(input, DataFormats.Xaml);
                }

                // Loading markup recreates hyperlinks without handlers; removing first avoids a
                // double click handler.
                inputSection.Blocks.ForEach<Hyperlink>(hyperlink =>
                {
                    hyperlink.Click -= RichTextBoxHelper.OnHyperlinkClick;
                    hyperlink.Click += RichTextBoxHelper.OnHyperlinkClick;
                });

                return inputSection;
            }
            catch (Exception e)
            {
                Logger.Exception(e, "Failed to replace in values in XAML");
            }

            return inputSection;
        }

        private string GetFormattedString(string inValue, string[] availArgs)
        {
            string workingValue = inValue;
            for (int i = 0; i < availArgs.Length; i++)
            {
                // Values are XML-escaped because they are inserted into XAML markup; e.g. "A&B"
                // becomes "A&amp;B". Only {0} to {3} occur, so no index is a prefix of another.
                workingValue = workingValue.Replace($"{{{i}}}", SecurityElement.Escape(availArgs[i]));
            }

            return workingValue;
        }


        // Refreshes every ObjectDataProvider in the main window's resources.
        public static void RefreshObjectDataProviders()
        {
            foreach (var resource in Application.Current.MainWindow.Resources)
            {
                if (resource is System.Collections.DictionaryEntry entry)
                {
                    if (entry.Value is System.Windows.Data.ObjectDataProvider provider)
                    {
                        provider.Refresh();
                    }
                }
            }
        }
    }

}
