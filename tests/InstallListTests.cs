/*
 * Loads the sample testdata/InstallList.xml and checks how enabling products, files and variations
 * decides what the list reports and gathers. It also checks that save, load, clone and compare
 * keep those states or detect changes to them. Each test loads its own copy, so changes made in
 * one do not reach another.
 */
using System;
using System.IO;
using Raven.XmlInstallList;
using Xunit;

namespace Tests
{
	// The install-list library through its public surface, as RPR410Loader and DorsaTro use it.
	public class InstallListTests
	{
		static string Data(string name)
		{
			// testdata is looked up beside the test assembly, not in the current directory.
			return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "testdata", name);
		}

		static InstallList LoadSample()
		{
			InstallList list = new InstallList();
			Assert.True(list.Load(Data("InstallList.xml")));
			return list;
		}

		[Fact]
		public void LoadFollowsTheEnabledProduct()
		{
			InstallList list = LoadSample();

			// The sample has two products with product 1 enabled, so the name, application and
			// files come from Phoenix 300B Engine.
			Assert.Equal(2, list.GetProductCount());
			Assert.Equal("Phoenix 300B Engine", list.ProductName);
			Assert.Equal("RPR410Loader.exe", list.ApplicationName);
			Assert.Equal("-downloadbaud 57600", list.ApplicationParameters);
			IFile[] files = list.GatherFiles();
			Assert.Single(files);
			Assert.Equal("OEMV3", files[0].Name);
			Assert.Equal(2, files[0].GetVariationCount());

			((IEnabled)list.GetProduct(1)).Enabled = false;
			((IEnabled)list.GetProduct(0)).Enabled = true;
			// With product 0 enabled instead, the name, parameters and files all come from Phoenix
			// 300A.
			Assert.Equal("Phoenix 300A", list.ProductName);
			Assert.Equal(string.Empty, list.ApplicationParameters);
			Assert.Equal("RX410", list.GatherFiles()[0].Name);

			((IEnabled)list.GetProduct(0)).Enabled = false;
			// With no product enabled, the application name is empty and no files are gathered.
			Assert.Equal(string.Empty, list.ApplicationName);
			Assert.Empty(list.GatherFiles());
		}

		[Fact]
		public void GatherVariationsKeepsTheEnabledOnes()
		{
			IFile engine = LoadSample().GatherFiles()[0];

			// Only one of the engine file's two variations, 3.800, is enabled, so only that one
			// comes back.
			IVariation[] variations = engine.GatherVariations();
			Assert.Single(variations);
			Assert.Equal("3.800", variations[0].Version);
			Assert.Equal("engine.bin", variations[0].Location);
			Assert.Equal("-nomessages", variations[0].Parameters);
			Assert.Equal("Current engine", variations[0].Notes);
			Assert.Equal(1, variations[0].GetDependencyCount());

			// A file is enabled while one of its variations is, and enabling it enables them all.
			IFile model = LoadSample().GetProduct(1).GetFile(1);
			Assert.False(model.Enabled);
			Assert.Empty(model.GatherVariations());
			((IEnabled)model).Enabled = true;
			Assert.Single(model.GatherVariations());
		}

		[Fact]
		public void SaveThenLoadGivesAnEqualList()
		{
			InstallList list = LoadSample();
			string file = Path.GetTempFileName();
			try
			{
				list.Save(file);
				InstallList loaded = new InstallList();
				Assert.True(loaded.Load(file));
				// CompareTo is checked in both directions. Enabling the variation the sample
				// leaves off then makes the lists differ.
				Assert.Equal(0, list.CompareTo(loaded));
				Assert.Equal(0, loaded.CompareTo(list));

				((IEnabled)loaded.GetProduct(1).GetFile(0).GetVariation(0)).Enabled = true;
				Assert.NotEqual(0, list.CompareTo(loaded));
			}
			finally
			{
				File.Delete(file);
			}
		}

		[Fact]
		public void CloneIsDeep()
		{
			InstallList list = LoadSample();
			// Changing the clone's product and file leaves the original's flags as they were.
			InstallList clone = (InstallList)list.Clone();
			Assert.Equal(0, list.CompareTo(clone));

			((IEnabled)clone.GetProduct(1)).Enabled = false;
			((IEnabled)clone.GetProduct(0).GetFile(0)).Enabled = false;
			Assert.True(((IEnabled)list.GetProduct(1)).Enabled);
			Assert.True(list.GetProduct(0).GetFile(0).Enabled);
			Assert.NotEqual(0, list.CompareTo(clone));

			// A shallow copy of the products keeps the list's own objects.
			IProduct[] shallow = list.CloneProducts(CloneLevel.Shallow);
			((IEnabled)shallow[0]).Enabled = true;
			// Product 0 is disabled in the sample, so this passes only because the shallow copy
			// shares the list's own product object.
			Assert.True(((IEnabled)list.GetProduct(0)).Enabled);
		}

		[Fact]
		public void BadListsAreRefused()
		{
			// A cut-short file makes Load return false, while a missing file throws
			// ApplicationException, so callers must handle both.
			Assert.False(new InstallList().Load(Data("CutShort.xml")));
			Assert.Throws<ApplicationException>(() => new InstallList().Load(Data("Missing.xml")));
		}
	}
}
