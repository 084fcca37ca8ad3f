/*
 * Builds and applies a byte-level patch between two versions of a map file. Each file is handled
 * as four segments: little-endian int32 values at offsets 352, 344 and 16 end the first three, and
 * the file length ends the last. Creation reads these boundaries from both files, reserves a
 * 16-byte header, diffs each segment pair with makeppf and back-fills the header with each
 * segment's record length. Applying reads the boundaries from the map, turns the header lengths
 * into patch ranges starting at byte 16, and rebuilds the file segment by segment with applyppf,
 * so a segment may grow or shrink.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

using System.IO;

namespace Super_PPF
{
	public class Form1 : System.Windows.Forms.Form
	{
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.TextBox outputfile;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.TextBox originalfile;
		private System.Windows.Forms.TextBox patchedfile;
		private System.Windows.Forms.Button createpatch;
		private System.Windows.Forms.GroupBox groupBox2;
		private System.Windows.Forms.TextBox patchfile;
		private System.Windows.Forms.Label label4;
		/// <summary>
		/// Rewritten in place by applypatch_Click; a .sppf.tmp copy beside it holds the earlier
		/// content while patching.
		/// </summary>
		private System.Windows.Forms.TextBox mapfile;
		private System.Windows.Forms.Label label5;
		private System.Windows.Forms.Button applypatch;
		private System.Windows.Forms.Button findoutput;
		private System.Windows.Forms.Button findoriginal;
		private System.Windows.Forms.Button findpatched;
		private System.Windows.Forms.Button findmap;
		private System.Windows.Forms.Button findpatch;
		/// <summary>
		/// Maximum is the patched file length when creating or the patch end when applying, and
		/// Value steps through the segment ends.
		/// </summary>
		private System.Windows.Forms.ProgressBar progress;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public Form1()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(Form1));
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.createpatch = new System.Windows.Forms.Button();
			this.patchedfile = new System.Windows.Forms.TextBox();
			this.label3 = new System.Windows.Forms.Label();
			this.originalfile = new System.Windows.Forms.TextBox();
			this.label2 = new System.Windows.Forms.Label();
			this.outputfile = new System.Windows.Forms.TextBox();
			this.label1 = new System.Windows.Forms.Label();
			this.groupBox2 = new System.Windows.Forms.GroupBox();
			this.applypatch = new System.Windows.Forms.Button();
			this.patchfile = new System.Windows.Forms.TextBox();
			this.label4 = new System.Windows.Forms.Label();
			this.mapfile = new System.Windows.Forms.TextBox();
			this.label5 = new System.Windows.Forms.Label();
			this.findoutput = new System.Windows.Forms.Button();
			this.findoriginal = new System.Windows.Forms.Button();
			this.findpatched = new System.Windows.Forms.Button();
			this.findmap = new System.Windows.Forms.Button();
			this.findpatch = new System.Windows.Forms.Button();
			this.progress = new System.Windows.Forms.ProgressBar();
			this.groupBox1.SuspendLayout();
			this.groupBox2.SuspendLayout();
			this.SuspendLayout();
			// 
			// groupBox1
			// 
			this.groupBox1.BackColor = System.Drawing.Color.Transparent;
			this.groupBox1.Controls.Add(this.findpatched);
			this.groupBox1.Controls.Add(this.findoriginal);
			this.groupBox1.Controls.Add(this.findoutput);
			this.groupBox1.Controls.Add(this.createpatch);
			this.groupBox1.Controls.Add(this.patchedfile);
			this.groupBox1.Controls.Add(this.label3);
			this.groupBox1.Controls.Add(this.originalfile);
			this.groupBox1.Controls.Add(this.label2);
			this.groupBox1.Controls.Add(this.outputfile);
			this.groupBox1.Controls.Add(this.label1);
			this.groupBox1.Font = new System.Drawing.Font("Comic Sans MS", 15.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.groupBox1.ForeColor = System.Drawing.Color.Olive;
			this.groupBox1.Location = new System.Drawing.Point(8, 8);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(600, 152);
			this.groupBox1.TabIndex = 0;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "Super PPF Creation";
			// 
			// createpatch
			// 
			this.createpatch.Font = new System.Drawing.Font("Comic Sans MS", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.createpatch.ForeColor = System.Drawing.Color.Aqua;
			this.createpatch.Location = new System.Drawing.Point(8, 120);
			this.createpatch.Name = "createpatch";
			this.createpatch.Size = new System.Drawing.Size(584, 24);
			this.createpatch.TabIndex = 6;
			this.createpatch.Text = "Create Super PPF Patch                                         Create Super PPF Patch";
			this.createpatch.Click += new System.EventHandler(this.createpatch_Click);
			// 
			// patchedfile
			// 
			this.patchedfile.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.patchedfile.Location = new System.Drawing.Point(144, 88);
			this.patchedfile.Name = "patchedfile";
			this.patchedfile.Size = new System.Drawing.Size(416, 20);
			this.patchedfile.TabIndex = 5;
			this.patchedfile.Text = "";
			// 
			// label3
			// 
			this.label3.Font = new System.Drawing.Font("Comic Sans MS", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.label3.ForeColor = System.Drawing.Color.MintCream;
			this.label3.Location = new System.Drawing.Point(8, 88);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(128, 24);
			this.label3.TabIndex = 4;
			this.label3.Text = "Patched File";
			this.label3.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// originalfile
			// 
			this.originalfile.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.originalfile.Location = new System.Drawing.Point(144, 56);
			this.originalfile.Name = "originalfile";
			this.originalfile.Size = new System.Drawing.Size(416, 20);
			this.originalfile.TabIndex = 3;
			this.originalfile.Text = "";
			// 
			// label2
			// 
			this.label2.Font = new System.Drawing.Font("Comic Sans MS", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.label2.ForeColor = System.Drawing.Color.Red;
			this.label2.Location = new System.Drawing.Point(8, 56);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(128, 24);
			this.label2.TabIndex = 2;
			this.label2.Text = "Original File";
			this.label2.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// outputfile
			// 
			this.outputfile.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.outputfile.Location = new System.Drawing.Point(144, 24);
			this.outputfile.Name = "outputfile";
			this.outputfile.Size = new System.Drawing.Size(416, 20);
			this.outputfile.TabIndex = 1;
			this.outputfile.Text = "";
			// 
			// label1
			// 
			this.label1.Font = new System.Drawing.Font("Comic Sans MS", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.label1.ForeColor = System.Drawing.Color.Yellow;
			this.label1.Location = new System.Drawing.Point(8, 24);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(128, 32);
			this.label1.TabIndex = 0;
			this.label1.Text = "Super PPF File";
			this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// groupBox2
			// 
			this.groupBox2.BackColor = System.Drawing.Color.Transparent;
			this.groupBox2.Controls.Add(this.findpatch);
			this.groupBox2.Controls.Add(this.findmap);
			this.groupBox2.Controls.Add(this.applypatch);
			this.groupBox2.Controls.Add(this.patchfile);
			this.groupBox2.Controls.Add(this.label4);
			this.groupBox2.Controls.Add(this.mapfile);
			this.groupBox2.Controls.Add(this.label5);
			this.groupBox2.Font = new System.Drawing.Font("Comic Sans MS", 15.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.groupBox2.ForeColor = System.Drawing.Color.Gold;
			this.groupBox2.Location = new System.Drawing.Point(8, 328);
			this.groupBox2.Name = "groupBox2";
			this.groupBox2.Size = new System.Drawing.Size(600, 120);
			this.groupBox2.TabIndex = 1;
			this.groupBox2.TabStop = false;
			this.groupBox2.Text = "Super-PPF-O-Matic";
			// 
			// applypatch
			// 
			this.applypatch.Font = new System.Drawing.Font("Comic Sans MS", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.applypatch.ForeColor = System.Drawing.Color.Blue;
			this.applypatch.Location = new System.Drawing.Point(8, 88);
			this.applypatch.Name = "applypatch";
			this.applypatch.Size = new System.Drawing.Size(584, 24);
			this.applypatch.TabIndex = 10;
			this.applypatch.Text = "Apply Super PPF Patch                                         Apply Super PPF Patch";
			this.applypatch.Click += new System.EventHandler(this.applypatch_Click);
			// 
			// patchfile
			// 
			this.patchfile.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.patchfile.Location = new System.Drawing.Point(144, 56);
			this.patchfile.Name = "patchfile";
			this.patchfile.Size = new System.Drawing.Size(416, 20);
			this.patchfile.TabIndex = 9;
			this.patchfile.Text = "";
			// 
			// label4
			// 
			this.label4.Font = new System.Drawing.Font("Comic Sans MS", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.label4.ForeColor = System.Drawing.Color.Fuchsia;
			this.label4.Location = new System.Drawing.Point(8, 56);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(128, 24);
			this.label4.TabIndex = 8;
			this.label4.Text = "Patch File";
			this.label4.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// mapfile
			// 
			this.mapfile.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.mapfile.Location = new System.Drawing.Point(144, 24);
			this.mapfile.Name = "mapfile";
			this.mapfile.Size = new System.Drawing.Size(416, 20);
			this.mapfile.TabIndex = 7;
			this.mapfile.Text = "";
			// 
			// label5
			// 
			this.label5.Font = new System.Drawing.Font("Comic Sans MS", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.label5.ForeColor = System.Drawing.Color.DarkViolet;
			this.label5.Location = new System.Drawing.Point(8, 24);
			this.label5.Name = "label5";
			this.label5.Size = new System.Drawing.Size(128, 24);
			this.label5.TabIndex = 6;
			this.label5.Text = "Map File";
			this.label5.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// findoutput
			// 
			this.findoutput.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
			this.findoutput.Image = ((System.Drawing.Image)(resources.GetObject("findoutput.Image")));
			this.findoutput.Location = new System.Drawing.Point(568, 20);
			this.findoutput.Name = "findoutput";
			this.findoutput.Size = new System.Drawing.Size(27, 28);
			this.findoutput.TabIndex = 7;
			this.findoutput.Click += new System.EventHandler(this.findoutput_Click);
			// 
			// findoriginal
			// 
			this.findoriginal.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
			this.findoriginal.Image = ((System.Drawing.Image)(resources.GetObject("findoriginal.Image")));
			this.findoriginal.Location = new System.Drawing.Point(568, 52);
			this.findoriginal.Name = "findoriginal";
			this.findoriginal.Size = new System.Drawing.Size(27, 28);
			this.findoriginal.TabIndex = 8;
			this.findoriginal.Click += new System.EventHandler(this.findoriginal_Click);
			// 
			// findpatched
			// 
			this.findpatched.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
			this.findpatched.Image = ((System.Drawing.Image)(resources.GetObject("findpatched.Image")));
			this.findpatched.Location = new System.Drawing.Point(568, 84);
			this.findpatched.Name = "findpatched";
			this.findpatched.Size = new System.Drawing.Size(27, 28);
			this.findpatched.TabIndex = 9;
			this.findpatched.Click += new System.EventHandler(this.findpatched_Click);
			// 
			// findmap
			// 
			this.findmap.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
			this.findmap.Image = ((System.Drawing.Image)(resources.GetObject("findmap.Image")));
			this.findmap.Location = new System.Drawing.Point(568, 20);
			this.findmap.Name = "findmap";
			this.findmap.Size = new System.Drawing.Size(27, 28);
			this.findmap.TabIndex = 11;
			this.findmap.Click += new System.EventHandler(this.findmap_Click);
			// 
			// findpatch
			// 
			this.findpatch.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
			this.findpatch.Image = ((System.Drawing.Image)(resources.GetObject("findpatch.Image")));
			this.findpatch.Location = new System.Drawing.Point(568, 52);
			this.findpatch.Name = "findpatch";
			this.findpatch.Size = new System.Drawing.Size(27, 28);
			this.findpatch.TabIndex = 12;
			this.findpatch.Click += new System.EventHandler(this.findpatch_Click);
			// 
			// progress
			// 
			this.progress.Location = new System.Drawing.Point(8, 288);
			this.progress.Name = "progress";
			this.progress.Size = new System.Drawing.Size(600, 16);
			this.progress.TabIndex = 2;
			// 
			// Form1
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("$this.BackgroundImage")));
			this.ClientSize = new System.Drawing.Size(618, 455);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.progress,
																		  this.groupBox2,
																		  this.groupBox1});
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.Name = "Form1";
			this.Text = "Super PPF";
			this.groupBox1.ResumeLayout(false);
			this.groupBox2.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main() 
		{
			Application.Run(new Form1());
		}

		private void createpatch_Click(object sender, System.EventArgs e)
		{
			// The output is created or truncated before any boundary is checked, and the finally
			// block closes all three streams even when a segment throws.
			FileStream original = new FileStream(originalfile.Text,FileMode.Open,FileAccess.ReadWrite,FileShare.ReadWrite);
			FileStream patched = new FileStream(patchedfile.Text,FileMode.Open,FileAccess.ReadWrite,FileShare.ReadWrite);
			FileStream mod = new FileStream(outputfile.Text,FileMode.Create,FileAccess.ReadWrite,FileShare.ReadWrite);

			BinaryReader obr = new BinaryReader(original);
			BinaryReader pbr = new BinaryReader(patched);
			BinaryWriter pbw = new BinaryWriter(mod);

			try
			{
				progress.Value = 0;

				int ostart,oend,pstart,pend;

				// Segment 1 starts at 0 in both files; each file uses its own boundaries, so
				// paired segments may differ in length.
				ostart = 0;
				pstart = 0;
			
				//Get Part 1
				original.Seek(352,SeekOrigin.Begin);
				patched.Seek(352,SeekOrigin.Begin);
				oend = obr.ReadInt32();
				pend = pbr.ReadInt32();
			
				original.Seek(344,SeekOrigin.Begin);
				patched.Seek(344,SeekOrigin.Begin);
				int oseg2 = obr.ReadInt32();
				int pseg2 = pbr.ReadInt32();

				original.Seek(16,SeekOrigin.Begin);
				patched.Seek(16,SeekOrigin.Begin);
				int oseg3 = obr.ReadInt32();
				int pseg3 = pbr.ReadInt32();

				int o1EOF = (int)original.Length;
				int p1EOF = (int)patched.Length;
			
				progress.Maximum = p1EOF;

				// Reserves four int32 slots for the per-segment record lengths, which are known
				// only after each makeppf call; records therefore start at byte 16.
				pbw.Write(0);
				pbw.Write(0);
				pbw.Write(0);
				pbw.Write(0);

				int epatch = makeppf(ref obr,ref pbr,ref pbw,ostart,oend,pstart,pend);
				// makeppf appends at the end, then its length goes into slot 0; slots 4, 8 and 12
				// follow, and each seek back to End keeps the next segment's records contiguous.
				pbw.Seek(0,SeekOrigin.Begin);
				pbw.Write(epatch);
				pbw.Seek(0,SeekOrigin.End);
			
				progress.Value = pend;
			
				epatch = makeppf(ref obr,ref pbr,ref pbw,oend,oseg2,pend,pseg2);
				pbw.Seek(4,SeekOrigin.Begin);
				pbw.Write(epatch);
				pbw.Seek(0,SeekOrigin.End);

				progress.Value = pseg2;

				epatch = makeppf(ref obr,ref pbr,ref pbw,oseg2,oseg3,pseg2,pseg3);
				pbw.Seek(8,SeekOrigin.Begin);
				pbw.Write(epatch);
				pbw.Seek(0,SeekOrigin.End);
			
				progress.Value = pseg3;

				epatch = makeppf(ref obr,ref pbr,ref pbw,oseg3,o1EOF,pseg3,p1EOF);
				pbw.Seek(12,SeekOrigin.Begin);
				pbw.Write(epatch);
				pbw.Seek(0,SeekOrigin.End);
			
				progress.Value = p1EOF;
			}
			finally
			{
				original.Close();
				patched.Close();
				mod.Close();
			}

			// Reached only without an exception.
			MessageBox.Show("done");
		}
		
		/// <summary>
		/// Diffs one segment pair, appends the records to pbw's stream and returns the bytes
		/// appended. A record is an int32 offset from the segment start, an int32 count and that
		/// many patched bytes; for example AAAAA against ABBAA gives offset 1, count 2, bytes BB,
		/// ten bytes in all.
		/// </summary>
		private int makeppf(ref BinaryReader obr, ref BinaryReader pbr, ref BinaryWriter pbw, int ostart, int oend,int pstart, int pend)
		{
			// Throws InvalidDataException before reading if a header boundary is negative,
			// reversed or past its file's end.
			CheckRange(ostart,oend,obr.BaseStream.Length);
			CheckRange(pstart,pend,pbr.BaseStream.Length);

			int odelta = oend-ostart;
			int pdelta = pend-pstart;

			obr.BaseStream.Seek(ostart,SeekOrigin.Begin);
			byte[] split = obr.ReadBytes(odelta);
			MemoryStream omstream = new MemoryStream(split);
			BinaryReader obrr = new BinaryReader(omstream);

			pbr.BaseStream.Seek(pstart,SeekOrigin.Begin);
			split = pbr.ReadBytes(pdelta);
			MemoryStream pmstream = new MemoryStream(split);
			BinaryReader pbrr = new BinaryReader(pmstream);

			MemoryStream mstream = new MemoryStream();
			BinaryWriter bw = new BinaryWriter(mstream);

			// sctr is the byte count of the open record (0 means none is open); spos is where its
			// count field sits in mstream.
			int sctr = 0;
			int spos = 0;
			int i,com;
			
			if (odelta <= pdelta)
				 com = odelta;
			else
				com = pdelta;
			
			for (i=0; i<com;i++)
			{
				byte b1 = obrr.ReadByte();
				byte b2 = pbrr.ReadByte();

				if (b1 == b2 && sctr > 0)
				{
					// An equal byte inside a record is still copied when the next four bytes, read
					// ahead as int32 and then rewound, differ, since a new record would cost an
					// eight-byte header. The lookahead runs only while bytes i+1 to i+4 lie within
					// com.
					if (i < com-4)
					{
					int delPOS1 = obrr.ReadInt32();
					int delPOS2 = pbrr.ReadInt32();

					omstream.Seek(-4,SeekOrigin.Current);
					pmstream.Seek(-4,SeekOrigin.Current);
	
					if (delPOS1 != delPOS2)
					{
						bw.Write(b2);
						sctr++;
						continue;
					}
					}
					// Overwrites the count placeholder with sctr, then returns to the end.
					mstream.Seek(spos,SeekOrigin.Begin);
					bw.Write(sctr);
					mstream.Seek(0,SeekOrigin.End);
					sctr = 0;
				}
				else if (b1 != b2)
				{
					if (sctr == 0)
					{
						// i is written twice; the second copy is the count placeholder at spos.
						bw.Write(i);
						spos = (int)mstream.Position;
						bw.Write(i);
						bw.Write(b2);
						sctr = 1;
					}
					else
					{
						bw.Write(b2);
						sctr++;
					}
				}			
			}
			
			if (sctr > 0)
			{
				mstream.Seek(spos,SeekOrigin.Begin);
				bw.Write(sctr);
				mstream.Seek(0,SeekOrigin.End);
				sctr = 0;
			}			

			// A longer patched side adds a record at offset odelta carrying the remaining bytes,
			// read from where pbrr stopped. A longer original side writes offset pdelta with count
			// -1, which applyppf treats as truncation.
			if (pdelta > com)
			{
				bw.Write(odelta);
				bw.Write(pdelta-odelta);
				split = pbrr.ReadBytes(pdelta-odelta);
				bw.Write(split);
			}
			else if (odelta > com)
			{
				bw.Write(pdelta);
				bw.Write(-1);
			}

			// Equal segments write nothing and return 0, which applyppf treats as an unchanged
			// segment.
			mstream.WriteTo(pbw.BaseStream);

			return (int)mstream.Length;
		}
				
		private void applypatch_Click(object sender, System.EventArgs e)
		{
			// The copy becomes the source because the map path is then recreated empty as the
			// output.
			File.Copy(mapfile.Text,mapfile.Text + ".sppf.tmp",true);

			FileStream map = new FileStream(mapfile.Text + ".sppf.tmp",FileMode.Open,FileAccess.ReadWrite,FileShare.ReadWrite);
			FileStream patch = new FileStream(patchfile.Text,FileMode.Open,FileAccess.ReadWrite,FileShare.ReadWrite);
			FileStream mod = new FileStream(mapfile.Text,FileMode.Create,FileAccess.ReadWrite,FileShare.ReadWrite);

			BinaryReader obr = new BinaryReader(map);
			BinaryReader pbr = new BinaryReader(patch);
			BinaryWriter mbw = new BinaryWriter(mod);

			try
			{
				progress.Value = 0;
				int start,end,cseg1,cseg2,cseg3;

				start = 0;
			
				//Get Part 1
				map.Seek(352,SeekOrigin.Begin);
				// Boundaries come from the map, so they must match the original the patch was
				// built from.
				cseg1 = obr.ReadInt32();
				map.Seek(344,SeekOrigin.Begin);
				cseg2 = obr.ReadInt32();

				map.Seek(16,SeekOrigin.Begin);
				cseg3 = obr.ReadInt32();

				end = (int)map.Length;

				// The patch stream is still at 0, so these reads take the header; lengths 10, 0,
				// 26, 0 give ranges 16–26, 26–26, 26–52 and 52–52.
				int pstart = 16;
				int pend = pstart + pbr.ReadInt32();
				int pend2 = pend + pbr.ReadInt32();
				int pend3 = pend2 + pbr.ReadInt32();
				int pend4 = pend3 + pbr.ReadInt32();

				progress.Maximum = pend4;
			
				// Each call appends its rebuilt segment to mod, so the output is the four segments
				// in order.
				applyppf(ref obr,ref pbr,ref mbw,start,cseg1,pstart,pend);
				progress.Value = pend;

				applyppf(ref obr,ref pbr,ref mbw,cseg1,cseg2,pend,pend2);
				progress.Value = pend2;

				applyppf(ref obr,ref pbr,ref mbw,cseg2,cseg3,pend2,pend3);
				progress.Value = pend3;
			
				applyppf(ref obr,ref pbr,ref mbw,cseg3,end,pend3,pend4);
				progress.Value = pend4;
			}
			catch
			{
				// Puts the map back from its copy when the patch does not fit it.
				map.Close();
				mod.Close();
				patch.Close();
				File.Copy(mapfile.Text + ".sppf.tmp",mapfile.Text,true);
				File.Delete(mapfile.Text + ".sppf.tmp");
				throw;
			}
			
			map.Close();
			mod.Close();
			patch.Close();
			File.Delete(mapfile.Text + ".sppf.tmp");
			MessageBox.Show("done");
		}

		private static void CheckRange(int start, int end, long length)
		{
			// start equal to end is an empty segment; end equal to length is allowed because end
			// is exclusive.
			if (start < 0 || start > end || end > length)
				throw new InvalidDataException("Segment offsets lie outside the file.");
		}

		/// <summary>
		/// Copies the original segment into memory, replays the records from pstart to pend over it
		/// and appends the result to mbw's stream.
		/// </summary>
		private void applyppf(ref BinaryReader obr, ref BinaryReader pbr, ref BinaryWriter mbw, int ostart, int oend, int pstart, int pend)
		{			
			CheckRange(ostart,oend,obr.BaseStream.Length);
			CheckRange(pstart,pend,pbr.BaseStream.Length);

			obr.BaseStream.Seek(ostart,SeekOrigin.Begin);
			int odelta = oend-ostart;
			byte[] split = obr.ReadBytes(odelta);
			MemoryStream mstream = new MemoryStream();
			BinaryWriter mstreamw = new BinaryWriter(mstream);

			mstreamw.Write(split);

			if (pend-pstart == 0)
			{
				mstream.WriteTo(mbw.BaseStream);
				return;
			}
			else
			{				
				pbr.BaseStream.Seek(pstart,SeekOrigin.Begin);
				split = pbr.ReadBytes(pend-pstart);
				MemoryStream mpstream = new MemoryStream(split);
				BinaryReader pstreamr = new BinaryReader(mpstream);
				
				int i = 0;
				// i counts consumed record bytes: 8 per header plus each count.
				while (i < pend-pstart)
				{
					int seek = pstreamr.ReadInt32();
					// An offset equal to the current length is allowed, so a record can append
					// past the end.
					if (seek < 0 || seek > mstream.Length)
						throw new InvalidDataException("Patch offset lies outside the segment.");
					mstream.Seek(seek,SeekOrigin.Begin);

					int delta = pstreamr.ReadInt32();
					i += 8;
					// Count -1 truncates the segment at the offset and ends the loop.
					if (delta == -1)
					{
						mstream.SetLength(mstream.Position);
						break;
					}

					// A count larger than the bytes left in the range is rejected before
					// ReadBytes.
					if (delta < 0 || delta > (pend-pstart) - i)
						throw new InvalidDataException("Patch length lies outside the segment.");

					split = pstreamr.ReadBytes(delta);
					// Overwrites from the offset; bytes past the current end extend the segment.
					mstreamw.Write(split);
					i += delta;
				}
				mstream.WriteTo(mbw.BaseStream);
			}
		}

		/// <summary>
		/// Cancel leaves the previous path; the same pattern serves the four browse handlers below.
		/// </summary>
		private void findoutput_Click(object sender, System.EventArgs e)
		{
			SaveFileDialog saveFileDialog1 = new SaveFileDialog();
			saveFileDialog1.Title = "Super Playstation Patch File";
			saveFileDialog1.Filter = "Super PPF (*.sppf)|*.sppf";

			if (saveFileDialog1.ShowDialog() == DialogResult.Cancel)
				return;
			
			outputfile.Text = saveFileDialog1.FileName;

		}

		private void findoriginal_Click(object sender, System.EventArgs e)
		{
			OpenFileDialog openFileDialog1 = new OpenFileDialog();
			openFileDialog1.Title = "Original File";
			openFileDialog1.Filter = "Map (*.map)|*.map";

			if (openFileDialog1.ShowDialog() == DialogResult.Cancel)
				return;
			
			originalfile.Text = openFileDialog1.FileName;
		}

		private void findpatched_Click(object sender, System.EventArgs e)
		{
			OpenFileDialog openFileDialog1 = new OpenFileDialog();
			openFileDialog1.Title = "Patched File";
			openFileDialog1.Filter = "Map (*.map)|*.map";

			if (openFileDialog1.ShowDialog() == DialogResult.Cancel)
				return;
			
			patchedfile.Text = openFileDialog1.FileName;
		}

		private void findmap_Click(object sender, System.EventArgs e)
		{
			OpenFileDialog openFileDialog1 = new OpenFileDialog();
			openFileDialog1.Title = "Map File";
			openFileDialog1.Filter = "Map (*.map)|*.map";

			if (openFileDialog1.ShowDialog() == DialogResult.Cancel)
				return;
			
			mapfile.Text = openFileDialog1.FileName;
		}

		private void findpatch_Click(object sender, System.EventArgs e)
		{
			OpenFileDialog openFileDialog1 = new OpenFileDialog();
			openFileDialog1.Title = "Super Playstation Patch File";
			openFileDialog1.Filter = "Super PPF (*.sppf)|*.sppf";

			if (openFileDialog1.ShowDialog() == DialogResult.Cancel)
				return;
			
			patchfile.Text = openFileDialog1.FileName;
		}
	}
}
