using BriraTec;
using System;
using System.IO;

namespace BriraTec
{
	class Program
	{
		static void Main(string[] args)
		{
			// Output goes flat into the existing "Out" directory by file name, so same-named
			// inputs from different subdirectories overwrite each other.
			String[] toConvert = Directory.GetFiles("Test", "*.lmp", SearchOption.AllDirectories);
			foreach (String inFile in toConvert)
			{
				Console.Write("Converting {0}...", Path.GetFileNameWithoutExtension(inFile));

				// We must read from a (memory) stream to prevent the use of Seek() on standard output.
				File.WriteAllBytes(Path.Combine("Out", Path.GetFileNameWithoutExtension(inFile) + ".mid"), MusToMidi.ConvertMusToMidi(File.ReadAllBytes(inFile)));

				Console.WriteLine("Done");
			}
		}
	}
}
