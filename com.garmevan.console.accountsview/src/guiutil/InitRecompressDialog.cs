/*
 * Collects options for a recompression run: the codec, simulation mode, which file sizes to
 * include, compression level, chunk size, thread count and target server. Read-only properties
 * turn the controls' state into values the caller reads after the dialog returns, and Start
 * responds Ok. The defaults are Zstd, both file sizes included, level 0, the largest chunk size,
 * the CPU-based thread count and the StorageServer target.
 */
using Gdk;
using Gtk;
using com.garmevan.console.common;
using System;
using Action = System.Action;
using ArgumentException = System.ArgumentException;
using ArgumentNullException = System.ArgumentNullException;
using AttributeUsageAttribute = System.AttributeUsageAttribute;
using Console = System.Console;
using DateTime = System.DateTime;
using EventArgs = System.EventArgs;
using IDisposable = System.IDisposable;
using Math = System.Math;
using Object = System.Object;
using String = System.String;

namespace com.garmevan.console.guiutil
{
    public class InitRecompressDialog : OkCancelHelpDialog
    {
        readonly CheckButton cbUseZstd;
        readonly CheckButton cbTestOnly;
        readonly CheckButton cbIncludeSmallFiles;
        readonly CheckButton cbIncludeLargeFiles;
        readonly ComboBox cmbCompressionLevel;
        readonly ComboBox cmbChunkSizeKB;
        readonly ComboBox cmbThreadCount;
        readonly RadioButton cbRunOnSS;
        internal readonly RadioButton cbRunOnMirror;

        public bool UseZstd => cbUseZstd.Active;
        public bool TestOnly => cbTestOnly.Active;
        public bool IncludeSmallFiles => cbIncludeSmallFiles.Active;
        public bool IncludeLargeFiles => cbIncludeLargeFiles.Active;
        /// <summary>
        /// Returns the combo index. Items are appended for levels 0 through 22 in order, so the
        /// index equals the level, including annotated entries such as "19 (high)".
        /// </summary>
        public int CompressionLevel => cmbCompressionLevel.Active;
        /// <summary>
        /// Parses the visible label, which is a plain number for every item in this combo.
        /// </summary>
        public int ChunkSizeKB => int.Parse(cmbChunkSizeKB.ActiveText);
        /// <summary>
        /// Index 0 is the "Server CPU-count / 2" text, which is not a number, so it maps to 0.
        /// Other indices parse their labels; for example, index 3 gives 4.
        /// </summary>
        public int ThreadCount => cmbThreadCount.Active == 0 ? 0 : int.Parse(cmbThreadCount.ActiveText);
        public bool RunOnSS => cbRunOnSS.Active;
        public bool RunOnMirror => cbRunOnMirror.Active;

        public InitRecompressDialog(string title, Gtk.Window parent) : base(title, parent)
        {
            WidthRequest = 300;
            TypeHint = WindowTypeHint.Menu;
            m_okBtn.Label = "_Start";

            var table2 = new Table(1, 7, false)
            {
                BorderWidth = 5,
                ColumnSpacing = 10,
                RowSpacing = 5
            };

            var hbox = new HBox();
            cbUseZstd = new CheckButton("Use Zstd (otherwise LZ4)");
            cbUseZstd.Active = true;
            hbox.PackStart(cbUseZstd, false, true, 0);
            table2.Attach(hbox, 0, 1, 0, 1);

            hbox = new HBox();
            cbTestOnly = new CheckButton("Test only (simulation)");
            hbox.PackStart(cbTestOnly, false, true, 0);
            table2.Attach(hbox, 0, 1, 1, 2);

            hbox = new HBox();
            cbIncludeLargeFiles = new CheckButton("Recompress large files"); ;
            cbIncludeLargeFiles.Active = true;
            hbox.PackStart(cbIncludeLargeFiles, false, true, 0);
            table2.Attach(hbox, 0, 1, 2, 3);

            hbox = new HBox();
            cbIncludeSmallFiles = new CheckButton("Recompress small files");
            cbIncludeSmallFiles.Active = true;
            hbox.PackStart(cbIncludeSmallFiles, false, true, 0);
            table2.Attach(hbox, 0, 1, 3, 4);

            hbox = new HBox(false, 5);
            cmbCompressionLevel = ComboBox.NewText();
            // Adds 23 entries. Levels 0, 3 and 19 get a descriptive suffix, which keeps each
            // entry's position equal to its level.
            for (var i = 0; i <= 22; i++)
            {
                if (i == 0)
                {
                    cmbCompressionLevel.AppendText("0 (default)");
                    continue;
                }

                if (i == 3)
                {
                    cmbCompressionLevel.AppendText("3 (quick)");
                    continue;
                }

                if (i == 19)
                {
                    cmbCompressionLevel.AppendText("19 (high)");
                    continue;
                }

                cmbCompressionLevel.AppendText(i.ToString());
            }

            cmbCompressionLevel.Active = 0;
            hbox.PackStart(new Label("Compression Level:"), false, true, 0);
            hbox.PackStart(cmbCompressionLevel, false, true, 0);
            table2.Attach(hbox, 0, 1, 4, 5);

            hbox = new HBox(false, 5);
            cmbChunkSizeKB = ComboBox.NewText();
            // di starts at -1 and counts the appended items, so it ends on the last index. The
            // sizes 64, 128, 256, 512, 1024, 2048 and 4096 are seven items, so di = 6 and 4096 KB
            // is selected by default.
            var di = -1;
            for (var i = 64; i <= 4096; i *= 2)
            {
                di++;
                cmbChunkSizeKB.AppendText(i.ToString());
            }

            cmbChunkSizeKB.Active = di;
            hbox.PackStart(new Label("Chunk Size in KB:"), false, true, 0);
            hbox.PackStart(cmbChunkSizeKB, false, true, 0);
            table2.Attach(hbox, 0, 1, 5, 6);

            hbox = new HBox(false, 5);
            cmbThreadCount = ComboBox.NewText();
            cmbThreadCount.AppendText("Server CPU-count / 2");
            cmbThreadCount.AppendText("1");
            cmbThreadCount.AppendText("2");
            cmbThreadCount.AppendText("4");
            cmbThreadCount.AppendText("8");
            cmbThreadCount.AppendText("16");
            // Index 0 selects the CPU-based choice, so ThreadCount reads 0 unless the user picks a
            // number.
            cmbThreadCount.Active = 0;
            hbox.PackStart(new Label("Thread Count:"), false, true, 0);
            hbox.PackStart(cmbThreadCount, false, true, 0);
            table2.Attach(hbox, 0, 1, 6, 7);

            var settingsFrame = new Frame(" Settings ") { table2 };
            settingsFrame.BorderWidth = 5;
            VBox.PackStart(settingsFrame, false, false, 5);

            var table = new Table(1, 2, false)
            {
                BorderWidth = 5,
                ColumnSpacing = 10,
                RowSpacing = 5
            };

            // Because it is the first button in its group, StorageServer starts active, so RunOnSS
            // is initially true and RunOnMirror false.
            cbRunOnSS = new RadioButton("StorageServer");

            hbox = new HBox();
            hbox.PackStart(cbRunOnSS, false, true, 0);
            table.Attach(hbox, 0, 1, 0, 1);

            cbRunOnMirror = new RadioButton(cbRunOnSS, "MirrorServer");
            hbox = new HBox();
            hbox.PackStart(cbRunOnMirror, false, true, 0);
            table.Attach(hbox, 0, 1, 1, 2);

            settingsFrame = new Frame(" Target ") { table };
            settingsFrame.BorderWidth = 5;
            VBox.PackStart(settingsFrame, false, false, 5);
        }

        protected override void OnOkButtonClicked(object sender, EventArgs e)
        {
            Respond(ResponseType.Ok);
        }
    }
}
