/*
 * Indexes the installed game's package files in the background, then runs a wizard that clones a
 * CAS part from the game into a new package, or opens an existing one, for retexturing and mesh
 * editing with a 3D preview. Window_Loaded must finish first: it starts the indexing task and
 * waits in a modal splash screen until the Done state creates game_files and an empty caspList.
 * The choice page fills caspList and clones the selection through CloneEngine. That sets the
 * shared fields result, result_source and currentTarget, which the edit page's texture, swatch,
 * LOD and Blender handlers all read. Meshes go to and from Blender as files in a temp folder whose
 * names carry each resource's type, group and instance, and finishing writes the package back over
 * package_filename.
 */
using AvalonWizard;
using s4pi.Interfaces;
using SolneNia.Core;
using SolneNia.Data;
using SolneNia.Data.FileDb;
using CASPartResource;
using static CASPartResource.CASPartResourceTS4;
using s4pi.GenericRCOLResource;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using s4pi.WrapperDealer;
using Microsoft.Win32;
using s4pi.Package;
using System.Drawing;
using System.Drawing.Imaging;
using KUtility;
using System.Runtime.InteropServices;
using System.Windows;
using System.Threading.Tasks;
using System.Windows.Controls;
using meshExpImp.ModelBlocks;
using s4pi.ImageResource;
using System.Windows.Media;
using SolneNia.Blender;
using SolneNia.Rendering;

namespace SolneNia
{
    public partial class MainWindow
    {
        #region Private_Fields

        /// <summary>
        /// Kinds of project the wizard can run. ProjectSelect_Click parses a button's Tag with
        /// Enum.Parse, so each Tag must spell a member name exactly. Existing is only transient:
        /// after a package opens, it becomes Mesh, or Retexture when the package holds no GEOM
        /// resources.
        /// </summary>
        private enum ProjectType
        {
            Retexture,
            Animation,
            Mesh,
            Existing,
            None
        }

        /// <summary>
        /// Package being built or edited. It is null whenever no project is open; Wizard_Finished
        /// uses that null to skip saving, and both finish and cancel dispose it.
        /// </summary>
        private IPackage result;
        /// <summary>
        /// Decides whether the choice list keeps only items with meshes, which type list is
        /// offered, whether GEOMs are read from the cloned package or the game files, and whether
        /// the mesh group box is shown.
        /// </summary>
        private ProjectType projectType = ProjectType.Mesh;
        /// <summary>
        /// Created in Window_Loaded before the indexing task starts, because ConfigureFilepaths
        /// reads asset paths from it and the task subscribes to its PropertyChanged.
        /// </summary>
        private Sims4FileTable game_file_table;
        /// <summary>
        /// Assigned only when the file table reports Done, so every lookup of game resources
        /// depends on indexing having finished without error.
        /// </summary>
        private FiletableResourceProvider game_files;
        /// <summary>
        /// Resource provider over result, cleared whenever result is disposed so the two never
        /// point at different packages.
        /// </summary>
        private PackageResourceProvider result_source;
        /// <summary>
        /// Passed to CloneEngine.CloneCAS. ckbReplace_CheckChanged keeps it in step with its
        /// checkbox, and turning replace on forces isStandalone off.
        /// </summary>
        private bool isReplace = false;
        private bool isStandalone = false;
        /// <summary>
        /// Last item chosen on the clone page. Clear is called on it before a new choice replaces
        /// it.
        /// </summary>
        private CASPItem selectedItem;
        /// <summary>
        /// Raw bytes of the DDS file most recently imported.
        /// </summary>
        private byte[] ddsData;
        /// <summary>
        /// Name of the cloned or opened CASP. Blender export uses it as the file name of the
        /// texture it writes.
        /// </summary>
        private string caspItemName;
        /// <summary>
        /// CASP currently being edited, which is the selected swatch. Most edit handlers cast it to
        /// CASPartResourceTS4 and assume it is set.
        /// </summary>
        private AResource currentTarget;
        private SplashScreenLoader splash_screen_loader;
        private string creatorName;
        /// <summary>
        /// Stays null until indexing reaches Done, which creates it empty. It is filled once, on
        /// the first visit to the clone choice page, and UpdateFilters filters it.
        /// </summary>
        private IList<CASPItem> caspList;
        /// <summary>
        /// Built lazily the first time the animation page loads, as a name-ordered query over the
        /// table's animation items.
        /// </summary>
        private IEnumerable<AnimationItem> clipList;
        /// <summary>
        /// Created in Window_Loaded but started only after game paths are confirmed valid.
        /// </summary>
        private Task init_filetable_task;
        /// <summary>
        /// Path where the package was first saved or opened. Wizard_Finished overwrites this file
        /// and then clears the field.
        /// </summary>
        private string package_filename;
        /// <summary>
        /// Set by Wizard_Cancelled and reset when the project type page loads.
        /// AnimationClonePage_OnCommit checks it.
        /// </summary>
        private bool cancelled;
        /// <summary>
        /// Age filter choices. UpdateFilters compares each Value with the first character of an
        /// item's name; the empty Value of the first entry disables the age filter, and that entry
        /// is selected by default.
        /// </summary>
        private List<ListChoice> CASAges = new List<ListChoice>()
        {
            new ListChoice()
            {
                Name="全部", Value=""
            },
            new ListChoice()
            {
                Name="成年",Value="y"
            },
            new ListChoice()
            {
                Name="儿童",Value="c"
            }
        };

        /// <summary>
        /// Gender filter choices, compared with the second character of an item's name. The first
        /// entry's empty Value disables the filter.
        /// </summary>
        private List<ListChoice> CASGenders = new List<ListChoice>()
        {
            new ListChoice()
            {
                Name="全部",Value = ""
            },
            new ListChoice()
            {
                Name="女性",Value="f"
            },
            new ListChoice()
            {
                Name="男性",Value="m"
            },
            new ListChoice()
            {
                Name="通用",Value="u"
            }
        };

        /// <summary>
        /// Type list offered in mesh projects. Its single entry limits the choice list to items
        /// whose type token is "acc".
        /// </summary>
        private List<ListChoice> CASPMeshTypes = new List<ListChoice>()
        {
            new ListChoice()
            {
                Name ="配件",Value ="Acc"
            }
        };

        /// <summary>
        /// Type filter choices. Each Value is compared case-insensitively with the text after the
        /// first two name characters, up to the first underscore: for a name "yfTop_Shirt",
        /// Substring(2) gives "Top_Shirt", the split gives "Top", and that matches the Value "Top".
        /// An empty Value disables the filter.
        /// </summary>
        private List<ListChoice> CASPartTypes = new List<ListChoice>()
        {
            new ListChoice()
            {
                Name ="全部",Value="" 
            },
            new ListChoice()
            {
                Name="上装",Value="Top"
            },
            new ListChoice()
            {
                Name="下装",Value="Bottom"
            },
            new ListChoice()
            {
                Name="正装",Value="Body"
            },
            new ListChoice()
            {
                Name="头发",Value="Hair" //hair
            },
            new ListChoice()
            {
                Name="头部",Value="Head"
            },
            new ListChoice()
            {
                Name="配件",Value="Acc"
            },
            new ListChoice()
            {
                Name="帽子",Value="Hat" //hat
            },
            new ListChoice()
            {
                Name="鞋子",Value="Shoes"
            },
            new ListChoice()
            {
                Name="腮红",Value="MakeupBlush"//blush
            },
            new ListChoice()
            {
                Name="眉毛",Value="MakeupEyebrows" //eyebrows
            },
            new ListChoice()
            {
                Name="眼睛颜色",Value="MakeupEyecolor"
            },
            new ListChoice()
            {
                Name="眼线笔",Value="MakeupEyeliner"
            },
            new ListChoice()
            {
                Name="眼影",Value="MakeupEyeshadow" //eyeshadow
            },
            new ListChoice()
            {
                Name="面彩",Value="makeupfacepaint"
            },
            new ListChoice()
            {
                Name="口红",Value="MakeupLipstick"
            },
            new ListChoice()
            {
                Name="皮肤细节",Value="SkinDetail" //skindetail
            },
            new ListChoice()
            {
                Name="纹身",Value="Tattoo"
            },
            new ListChoice()
            {
                Name="面部毛发",Value="Beard"
            },
            new ListChoice()
            {
                Name="帽子",Value="Hat"
            },
            new ListChoice()
            {
                Name="鞋子",Value="Shoes"
            },
        };

        #endregion Private_Fields

        #region Public_Constructors

        /// <summary>
        /// Wires both Checked and Unchecked of each checkbox to one handler, so each flag follows
        /// its box in either direction.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            SearchBox.InputFinished += SearchBox_InputFinished;
            this.ckbStandalone.Checked += ckbStandalone_CheckChanged;
            this.ckbStandalone.Unchecked += ckbStandalone_CheckChanged;
            this.ckbReplace.Unchecked += ckbReplace_CheckChanged;
            this.ckbReplace.Checked+=ckbReplace_CheckChanged;
        }

        #endregion Public_Constructors

        #region Private_Methods

        /// <summary>
        /// Startup sequence: set the title and help text, build the indexing task, insist on valid
        /// game paths, start indexing, then block in the modal splash until indexing closes it.
        /// Only after that are the filter combos bound, because filtering needs caspList.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                var version = GetType().Assembly.GetName().Version;
                Title = $"模拟人生4 - 创造 版本 {version}";

                Preview3DHelpBlock.Text = @"
缩放:
1. 鼠标滚动
2. Ctrl+RMB+Drag
3. PageUp/PageDown

平移:
1. 鼠标滚动+拖动
2. Shift+右击+拖动
3. Shift+方向键

旋转:
1. 右击+拖动
2. 方向键
";

                splash_screen_loader = new SplashScreenLoader();
                splash_screen_loader.Owner = this;

                // The handler below runs on the indexing thread, not the UI thread, so every
                // control update goes through Dispatcher.BeginInvoke.
                init_filetable_task = new Task(() =>
                {
                    game_file_table.PropertyChanged += (object o, PropertyChangedEventArgs args) =>
                    {
                        if (game_file_table.Status == Sims4FileTable.States.ProcessingPackages)
                        {
                            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
                            {
                                // Progress is pushed on each property change while packages are
                                // being processed.
                                splash_screen_loader.ProgressBar.Value = game_file_table.ResourceIndex;
                                splash_screen_loader.ProgressBar.Maximum = game_file_table.TotalResources;
                                // Percent of resources indexed, for example 250 of 1000 gives 25.
                                // When both counts are zero the float division gives NaN, and the
                                // text update is skipped.
                                var value = (float)game_file_table.ResourceIndex / game_file_table.TotalResources * 100.0f;
                                if (!float.IsNaN(value))
                                {
                                    splash_screen_loader.ProgressText.Text = $"索引 {game_file_table.CurrentPackage} ({value:F0}%)";
                                }
                            }));
                        }
                        else if (game_file_table.Status == Sims4FileTable.States.Done)
                        {
                            // Done is the point after which game_files and an empty caspList
                            // exist. Caching is switched on for the provider the rest of the
                            // window reads from.
                            game_files = new FiletableResourceProvider(game_file_table);
                            game_files.Caching = true;
                            caspList = new List<CASPItem>();

                            System.Threading.Thread.Sleep(1000);   // for see the UI status change, if not, too quick, always 100%

                            // Closing the splash ends its ShowDialog call in Window_Loaded, which
                            // lets the rest of startup run.
                            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() => { this.splash_screen_loader.Close(); }));
                        }
                        else
                        {
                            Debug.WriteLine(game_file_table.Status);
                        }
                    };
                    // If Init throws, the splash is still closed so startup can continue, and the
                    // error is shown; game_files then stays unset.
                    try { game_file_table.Init(true); }
                    catch (Exception ex)
                    {
                        this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
                        {
                            this.splash_screen_loader.Close();
                            ErrorDialog.Show(this, ex);
                        }));
                    }
                });

                // Must exist before ConfigureFilepaths, which loads asset paths from it, and
                // before the task starts.
                game_file_table = new Sims4FileTable();

                // Keeps asking until some product path is valid. Cancel closes the window and
                // aborts startup before indexing begins.
                bool isconfigured = ConfigureFilepaths(true);
                while (!isconfigured)
                {
                    var result = MessageBox.Show("No game file path is configured.  Would you like to try configuring them now?", "Game Files", MessageBoxButton.OKCancel);
                    if (result == MessageBoxResult.Cancel)
                    {
                        this.Close();
                        return;
                    }

                    isconfigured = ConfigureFilepaths(true);
                }

                // Started before ShowDialog so the splash is already up while indexing runs;
                // ShowDialog blocks until the Done or error path closes it.
                init_filetable_task.Start();

                splash_screen_loader.ShowDialog();

                // Bound only after the splash closes, so the filters they trigger run against an
                // existing caspList.
                AgeComboBox.ItemsSource = CASAges;
                GenderComboBox.ItemsSource = CASGenders;

                AgeComboBox.SelectedIndex = 0;
                GenderComboBox.SelectedIndex = 0;

                // Every change to a filter combo rebuilds the visible list. The type combo's items
                // are set later, when the choice page loads.
                TypeComboBox.SelectionChanged += (object o, SelectionChangedEventArgs args) => UpdateFilters();
                AgeComboBox.SelectionChanged += (object o, SelectionChangedEventArgs args) => UpdateFilters();
                GenderComboBox.SelectionChanged += (object o, SelectionChangedEventArgs args) => UpdateFilters();

                // Restores the creator name that mainWindow_Closing saved in the settings.
                this.txtBoxName.Text = string.IsNullOrEmpty(Properties.Settings.Default.CreatorName) ? string.Empty : Properties.Settings.Default.CreatorName;
            }
            catch (Exception ex)
            {
                ErrorDialog.Show(this, ex);
            }
        }

        /// <summary>
        /// With check set, this returns true without any dialog when a product path is already
        /// valid. Otherwise it shows the path editor, saves the paths only when the user confirms,
        /// and returns whether any product path in the paths object is valid afterwards.
        /// </summary>
        private bool ConfigureFilepaths(bool check = false)
        {
            AssetPaths paths = this.game_file_table.LoadAssetPaths();

            if (check)
            {
                if (paths.Products.Any(x => x.GamePathIsValid(x.ActualLocation)))
                    return true;
            }

            var dialog = new AssetPathsWindow(paths) { Owner = this };
            var result = dialog.ShowDialog();
            if (result == true)
            {
                this.game_file_table.SaveAssetPaths(paths);
            }

            return paths.Products.Any(x => x.GamePathIsValid(x.ActualLocation));
        }
        
        /// <summary>
        /// Chains lazy filters over caspList, skipping any filter whose value is empty. The search
        /// text is ignored while it equals the placeholder, mesh projects also keep only items with
        /// meshes, and the result is sorted by name. The age and gender filters read the first and
        /// second characters of each name, so they assume names of at least two characters.
        /// </summary>
        private void UpdateFilters()
        {
            var age = ((ListChoice)AgeComboBox.SelectedItem).Value;
            var gender = ((ListChoice)GenderComboBox.SelectedItem).Value;

            // After the type combo's ItemsSource is swapped it may have no selection; selecting
            // the first entry keeps the cast below from seeing null.
            if (TypeComboBox.SelectedIndex < 0)
                TypeComboBox.SelectedIndex = 0;

            var type = ((ListChoice)TypeComboBox.SelectedItem).Value;

            var result = caspList.AsEnumerable();
            if (!string.IsNullOrEmpty(age)) result = result.Where(x => x.Name.Substring(0, 1) == age);
            if (!string.IsNullOrEmpty(gender)) result = result.Where(x => x.Name.Substring(1, 1) == gender);
            if (!string.IsNullOrEmpty(type)) result = result.Where(x => x.Name.Substring(2).Split('_')[0].ToLower() == type.ToLower());
            if (!string.IsNullOrEmpty(SearchBox.Text) && SearchBox.Text != SearchBox.PlaceHolder) result = result.Where(x => x.Name.ToLower().Contains(SearchBox.Text.ToLower()));
            if (projectType == ProjectType.Mesh)
            {
                result = result.Where(x => x.HasMesh);
            }

            // The list view receives the unevaluated ordered query and evaluates it when it binds.
            CASPItemListView.ItemsSource = result.OrderBy(x => x.Name);
        }

        private void SearchBox_InputFinished(object sender, EventArgs e)
        {
            UpdateFilters();
        }

        /// <summary>
        /// Writes the edited texture out as DDS. The RLE1 resource is found in the cloned package
        /// by the instance of the CASP's diffuse-shadow TGI entry alone; it is converted with
        /// ToDDS, and then the target folder is opened.
        /// </summary>
        private void DDSExportButton_Click(object sender, RoutedEventArgs e)
        {
            SaveFileDialog sfd = new SaveFileDialog() { Filter = "DXT5 Image|*.dds" };
            var result = sfd.ShowDialog();
            if (result == true)
            {
                using (FileStream ofs = new FileStream(sfd.FileName, FileMode.Create))
                {
                    var caspTrg = (CASPartResourceTS4)currentTarget;
                    var rleTGI = caspTrg.TGIList[caspTrg.DifussShadowKey];
                    RLEResource resource = (RLEResource)result_source.FindAll(ResourceTypes.RLE1).First(tgi => tgi.Instance == rleTGI.Instance).Data;
                    resource.ToDDS().CopyTo(ofs);
                }

                // Starting a process whose FileName is a directory opens that folder in the shell.
                new Process() { StartInfo = new ProcessStartInfo { FileName = Path.GetDirectoryName(sfd.FileName) } }.Start();
            }
        }

        /// <summary>
        /// Reads the whole DDS file and decodes its first image before touching the package, so a
        /// file DDSImage cannot parse fails into the error dialog with the package unchanged. With
        /// a package open, the bytes become a new RLE that replaces the current CASP's
        /// diffuse-shadow texture, and then the preview is refreshed.
        /// </summary>
        private void DDSImportButton_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog ofd = new OpenFileDialog() { Filter = "DXT5 Image|*.dds" };
            var result = ofd.ShowDialog();
            if (result == true)
            {
                using (FileStream ifs = new FileStream(ofd.FileName, FileMode.Open))
                {
                    try
                    {
                        var reader = new BinaryReader(ifs);
                        ddsData = reader.ReadBytes((int)ifs.Length);
                        var dds = new DDSImage(ddsData);
                        var image = dds.images[0];

                        var ms = new System.IO.MemoryStream();
                        image.Save(ms, ImageFormat.Png);
                        ms.Position = 0;

                        if (this.result != null)
                        {
                            using (var s = new System.IO.MemoryStream(ddsData))
                            {
                                s.Position = 0;
                                var new_rle = new RLEResource(1, null);
                                new_rle.ImportToRLE(s);
                                var trg = (CASPartResourceTS4)currentTarget;
                                // The old RLE is found by instance in result_source. The package's
                                // own index entry is then looked up by type, group and instance,
                                // because ReplaceResource takes that entry.
                                var old_rle = result_source.FindAll(ResourceTypes.RLE1).First(tgi => tgi.Instance == trg.TGIList[trg.DifussShadowKey].Instance);
                                var old_entry = this.result.GetResourceList.Find(x => x.ResourceType == old_rle.ResourceType && x.Instance == old_rle.Instance
                                    && x.ResourceGroup == old_rle.ResourceGroup);
                                this.result.ReplaceResource(old_entry, new_rle);

                                // The texture refresh runs behind a loading screen;
                                // UpdatePreviewTexture marshals its material change back to the UI
                                // thread.
                                LoadingScreen.Show(this, "Updating Preview Texture...", () =>
                                {
                                    UpdatePreviewTexture();
                                });
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        ErrorDialog.Show(this, ex);
                    }
                }
            }
        }

        /// <summary>
        /// Saves to a temp file first and disposes the package before copying over
        /// package_filename. The target is written only after the package has been released, which
        /// also covers a package that was opened from that same file.
        /// </summary>
        private void Wizard_Finished(object sender, RoutedEventArgs e)
        {
            // An animation project makes no package, so there is nothing to save.
            if (result == null)
            {
                // Returns the wizard to its first page without saving.
                Wizard.NextPage(Wizard.Pages[0]);
                return;
            }

            var tmp_path = System.IO.Path.GetTempFileName();
            result.SaveAs(tmp_path);

            if (result != null)
            {
                result.Dispose();
                result = null;
                result_source = null;
            }

            // The copy overwrites the existing package file, and the temp file is deleted
            // afterwards.
            System.IO.File.Copy(tmp_path, package_filename, true);
            System.IO.File.Delete(tmp_path);

            package_filename = null;

            MessageBox.Show("已保存您package.");

            Wizard.NextPage(Wizard.Pages[0]);
        }

        /// <summary>
        /// Drops the open package and the edit target so the next project starts empty. The
        /// cancelled flag is read by AnimationClonePage_OnCommit.
        /// </summary>
        private void Wizard_Cancelled(object sender, RoutedEventArgs e)
        {
            if (result != null)
            {
                result.Dispose();
                result = null;
                result_source = null;
            }

            currentTarget = null;

            Wizard.NextPage(Wizard.Pages[0]);

            cancelled = true;
        }

        /// <summary>
        /// Returns true only when Blender is found. For a missing or wrongly versioned install it
        /// asks the user, opens the download link on Yes, and returns false in every such case, so
        /// callers abort.
        /// </summary>
        private bool EnsureBlender()
        {
            //send information back, opens a dialog and ask to redirect user to download page
            var utils = new BlenderUtilities();
            var message = "";

            var status = utils.CheckBlenderInstall();

            if (status == BlenderInstallStatus.Found)
            {
                return true;
            }
            else if (status == BlenderInstallStatus.NotFound)
            {
                message = "模拟人生4 - 创造没有找到任何已安装的Blender.您现在是否立即下载？";
            }
            else if (status == BlenderInstallStatus.Incorrect)
            {
                var expected = BlenderUtilities.kSupportedBlenderVersion;
                var current = utils.GetBlenderVersion();
                message = $"模拟人生4 创造需要安装Blender {expected},你目前使用的是{current},现在是否立即下载{expected}版本？";
            }

            var result = MessageBox.Show(this, message, "Blender", MessageBoxButton.YesNoCancel);

            if (result == MessageBoxResult.Yes)
            {
                var link = utils.GetDownloadLink();
                // The link is opened through the shell by starting it as a process.
                new Process { StartInfo = new ProcessStartInfo(link) }.Start();
            }

            return false;
        }

        /// <summary>
        /// Writes each GEOM of the selected LOD from the cloned package into a new temp folder,
        /// then lets the user pick a .blend file. The add-on import in the background rewrites
        /// those .simgeom files, and each one is parsed back and replaces the package resource
        /// whose type, instance and group (top bit ignored) match its file name. Files with no
        /// match are skipped, and the preview mesh is rebuilt last.
        /// </summary>
        private void ImportFromBlenderButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (this.LodComboBox.SelectedItem == null || !EnsureBlender()) {return;}
            
            //get CASP
            var trg = (CASPartResourceTS4) currentTarget;

            // A fresh GUID folder per run keeps files left by earlier runs from being imported.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            if (!Directory.Exists(path)) Directory.CreateDirectory(path);

            //iterate to target LOD
            var lod = trg.LodBlockList.FirstOrDefault(x => x.Level == ((LodItem)LodComboBox.SelectedItem).LodEntry.Level);
            // A CASP with no LOD at the selected level stops the import here with an exception.
            if (lod == null) throw new Exception("No LOD");

            //save all GEOMs
            for (int j = 0; j < lod.LODKeyList.Count; j++)
            {
                var geomKey = lod.LODKeyList[j];
                var geompackedtgi = trg.TGIList[geomKey];
                var geomResource = GetGeomFromPackage(result_source, geompackedtgi.Instance, geompackedtgi.ResourceGroup);

                // File name carries type, group, instance and the key's position in hex, for
                // example type 0xABCD1234, group 0x80000000, instance 0x1F and index 2 give
                // "ABCD1234-80000000-0000001F-0002.simgeom". X4 and X8 are minimum widths, so
                // wider values print in full, and the import loop splits the name on '-' to
                // recover them.
                var geomFullPath =
                    Path.Combine(path,
                        $"{geompackedtgi.ResourceType:X4}-{geompackedtgi.ResourceGroup:X4}-{geompackedtgi.Instance:X8}-" +
                        $"{j:X4}.simgeom");
                using (var fs = File.Create(geomFullPath))
                {
                    var data = geomResource.AsBytes;
                    fs.Write(data, 0,data.Length);
                }
            }

            var ofd = new OpenFileDialog() { AddExtension = true, Filter = "Blender|*.blend" };

            var isok = ofd.ShowDialog(this);

            if (isok != true) return;

            // The LOD level is read from the combo on the UI thread before the loading-screen
            // action runs.
            int lod_level = GetSelectedLodLevel();
            LoadingScreen.Show(this, "Importing Mesh...",
               () =>
               {
                   var blender_util = new BlenderUtilities();
                   var blender_version = blender_util.GetBlenderVersion();
                   Debug.WriteLine(blender_version);

                   blender_util.InstallAddon();
                   blender_util.ImportGeom(ofd.FileName, path);
                   foreach (var file in Directory.EnumerateFiles(path, "*.simgeom"))
                   {
                       var name = Path.GetFileNameWithoutExtension(file);
                       if (name == null) continue;
                       var sub = name.Split('-');
                       // Parses the hex fields back out of the file name written above; the fourth
                       // field, the index, is not needed for the lookup.
                       var t = Convert.ToUInt32(sub[0], 16);
                       var g = Convert.ToUInt32(sub[1], 16);
                       var i = Convert.ToUInt64(sub[2], 16);

                       // Groups are compared with the top bit masked off, the same rule
                       // GetGeomFromPackage uses.
                       var target = result.Find(x => x.ResourceType == t && 
                        (x.ResourceGroup & 0x7FFFFFFF) == (g & 0x7FFFFFFF) && 
                        x.Instance == i);
                       if (target == null)
                       {
                           continue;
                       }
                       
                       using (var fs = File.OpenRead(file))
                       {
                           var geom = new GeometryResource(0, fs);
                           result.ReplaceResource(target, geom);
                       }
                   }

                   UpdatePreviewMesh(lod_level);
               });
        }
        
        /// <summary>
        /// Writes the package's first RLE1 texture as a DDS named after the CASP and the selected
        /// LOD's GEOMs into a GEOM subfolder, both under a new temp folder. It then derives age and
        /// gender prefixes and a body type from the CASP flags and, behind a loading screen,
        /// installs the add-on and exports everything into the chosen .blend file.
        /// </summary>
        private void ExportToBlenderButton_OnClick(object sender, RoutedEventArgs e)
        { 
            if (!EnsureBlender()) return;
            var blender_util = new BlenderUtilities();
            var blender_version = blender_util.GetBlenderVersion();
            Debug.WriteLine(blender_version);

            //get mesh
            var rles = result.GetResourceList;
            // This takes the first RLE1 in the whole package, not necessarily the texture of the
            // selected swatch.
            var tex = (RLEResource)WrapperDealer.GetResource(0, result, rles.FirstOrDefault(x => x.ResourceType == ResourceTypes.RLE1));

            //export GEOMS to directory; IMPORTANT must save as GEOM and not GMDC so that the add-on can pick it up
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            if (!Directory.Exists(path)) Directory.CreateDirectory(path);
            // The exporter receives the GEOM folder path with a trailing separator.
            var custom_geom = Path.Combine(path, "GEOM") + "\\";
            Directory.CreateDirectory(custom_geom);
            var custom_texture = Path.Combine(path, caspItemName + ".dds");

            using (var resStream = tex.ToDDS())
            using (var outputFile = File.Create(custom_texture))
            {
                var buffer = new byte[resStream.Length];
                resStream.Read(buffer, 0, buffer.Length);
                outputFile.Write(buffer, 0, buffer.Length);
            }

            //save GEOM
            var casp = (CASPartResourceTS4) currentTarget;

            //iterate to target LOD
            var lod = casp.LodBlockList.FirstOrDefault(x => x.Level == ((LodItem)LodComboBox.SelectedItem).LodEntry.Level);
            if (lod == null) throw new Exception("No LOD");

            //save all GEOMs
            for (int j = 0; j < lod.LODKeyList.Count; j++)
            {
                var geomKey = lod.LODKeyList[j];
                var geompackedtgi = casp.TGIList[geomKey];
                var geomResource = GetGeomFromPackage(result_source, geompackedtgi.Instance, geompackedtgi.ResourceGroup);

                var geomFullPath =
                    Path.Combine(custom_geom,
                        $"{geompackedtgi.ResourceType:X4}-{geompackedtgi.ResourceGroup:X4}-{geompackedtgi.Instance:X8}-" +
                        $"{j:X4}.simgeom");
                using (var fs = File.Create(geomFullPath))
                {
                    var data = geomResource.AsBytes;
                    fs.Write(data, 0,data.Length);
                }
            }

            //detect age and gender and pass to exporter
            var age_flags = (AgeGenderFlagsTS4) casp.AgeGender;
            var age_prefix = "";
            var gender_prefix = "";

            if ((age_flags & AgeGenderFlagsTS4.YoungAdult) != 0)
            {
                age_prefix = "y";
                if ((age_flags & AgeGenderFlagsTS4.Male) != 0) gender_prefix = "m";
                else gender_prefix = "f";
            }
            else if ((age_flags & AgeGenderFlagsTS4.Child) != 0)
            {
                age_prefix = "c";
                gender_prefix = "u";
            }

            //start io
            var sfd = new SaveFileDialog() { AddExtension = true, Filter = "Blender|*.blend" };

            // Cancelling the save dialog skips the export, and the temp files remain.
            var isok = sfd.ShowDialog(this);

            if (isok == true)
            {
                LoadingScreen.Show(this,"正在导出网格...",
                    () =>
                    {
                        blender_util.InstallAddon();

                        // The body type is the first match among full body, top, bottom and shoes,
                        // in that order; a part with none of these flags passes an empty string.
                        string body_type = "";
                        if (casp.CASFlagList.Any(x => x.FlagCatagory == CASPFlags.FullBody)) body_type = "body";
                        else if (casp.CASFlagList.Any(x => x.FlagCatagory == CASPFlags.BodyTop)) body_type = "top";
                        else if (casp.CASFlagList.Any(x => x.FlagCatagory == CASPFlags.BodyBottom)) body_type = "bottom";
                        else if (casp.CASFlagList.Any(x => x.FlagCatagory == CASPFlags.Shoes)) body_type = "shoes";
                        else if (casp.CASFlagList.Any(x => x.FlagCatagory == CASPFlags.BodyBottom)) body_type = "bottom";
                        else if (casp.CASFlagList.Any(x => x.FlagCatagory == CASPFlags.Shoes)) body_type = "shoes";
                        blender_util.ExportGeom(sfd.FileName, custom_geom, custom_texture, ((CASPartResourceTS4)currentTarget).Name, age_prefix, gender_prefix, body_type);
                    });
                // After the export, the folder holding the .blend file is opened in the shell.
                new Process { StartInfo = new ProcessStartInfo() { FileName = Path.GetDirectoryName(sfd.FileName) } }.Start(); //open the targetted directory to let the user find the file
            }
            //end io
        }

        /// <summary>
        /// Utility method to load a GEOM from the results package or game files
        /// </summary>
        /// <param name="package"></param>
        /// <param name="instance"></param>
        /// <returns></returns>
        private GenericRCOLResource GetGeomFromPackage(IResourceProvider package, ulong instance, uint? group=null)
        {
            // With a group given, only resources whose group matches once the top bit is masked
            // off are kept, so 0x80000001 and 0x00000001 match. Without a group, the list is
            // reversed so the last resource found for the instance is returned.
            var rsl = package.FindAll(ResourceTypes.GEOM, null, instance);
            if (group.HasValue) rsl = rsl.Where(x => (x.ResourceGroup & 0x7FFFFFFF) == (group.Value & 0x7FFFFFFF));
            else rsl = rsl.Reverse();
            return (GenericRCOLResource)rsl.FirstOrDefault().Data;
        }

        /// <summary>
        /// Loads one mannequin part from the game files: the CASP with this instance, its GEOMs at
        /// the given LOD, and the bitmap of the first RLE1 its TGI list names. Both are appended to
        /// the caller's lists, so successive calls build the geoms and images in the same part
        /// order.
        /// </summary>
        private void LoadGameMesh(ulong casp_id, List<GenericRCOLResource> geoms, List<Bitmap> images, int lod_level)
        {
            var casp = (CASPartResourceTS4)game_files.FindAll(ResourceTypes.CASP, null, casp_id).FirstOrDefault().Data;

            geoms.AddRange(GetGeoms(casp, lod_level));

            //find rle
            var rleTGI = casp.TGIList.FirstOrDefault(x => x.ResourceType == ResourceTypes.RLE1);
            var bmp = CASPItem.getBitMapFromRLE((RLEResource)game_files.Find(rleTGI.ResourceType, rleTGI.ResourceGroup, rleTGI.Instance).Data);
            images.Add(bmp);
        }

        /// <summary>
        /// Returns 0 when no LOD is selected, which is also the level shown first, since LoadLods
        /// sorts levels ascending.
        /// </summary>
        private int GetSelectedLodLevel()
        {
            if (LodComboBox.SelectedItem == null) return 0;
            return ((LodItem)LodComboBox.SelectedItem).LodEntry.Level;
        }

        /// <summary>
        /// Decodes the current CASP's diffuse-shadow RLE from the cloned package into a bitmap; the
        /// cast assumes ToDDS returns a MemoryStream.
        /// </summary>
        private Bitmap GetCurrentTargetBitmap()
        {
            var trg = (CASPartResourceTS4)currentTarget;
            var tgi = trg.TGIList[trg.DifussShadowKey];
            var resource = (RLEResource)result_source.Find(tgi).Data;
            var dds = new DDSImage((resource.ToDDS() as MemoryStream).ToArray());

            return dds.images[0];
        }

        /// <summary>
        /// Stacks the edited texture over the mannequin's base_texture, base first, so it needs
        /// LoadMannequinIntoPreview to have run. The material is applied on the UI thread with a
        /// synchronous Invoke.
        /// </summary>
        private void UpdatePreviewTexture()
        {
            var images = new List<Bitmap>{base_texture, GetCurrentTargetBitmap()};
            var overlay = Texture.GetOverlay(images);

            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
            {
                _3dPreview.SetMaterial(overlay);
            }));
        }
        
        /// <summary>
        /// Builds the mannequin from game parts. The head is always loaded; top and bottom are
        /// loaded only when the edited part is not full body and does not itself cover that slot,
        /// and feet unless it is shoes. For a part flagged as a top, the head, bottom and feet are
        /// loaded. Their textures are merged into base_texture, and the old mannequin meshes are
        /// swapped for the new ones.
        /// </summary>
        private void LoadMannequinIntoPreview(int lod_level)
        {
            if (PreviewSimBody == null) return;

            var casp = (CASPartResourceTS4)currentTarget;
            bool mesh_full_body = casp.CASFlagList.Any(x => x.FlagCatagory == CASPFlags.FullBody);
            bool mesh_tops = casp.CASFlagList.Any(x => x.FlagCatagory == CASPFlags.BodyTop);
            bool mesh_bottoms = casp.CASFlagList.Any(x => x.FlagCatagory == CASPFlags.BodyBottom);
            bool mesh_shoes = casp.CASFlagList.Any(x => x.FlagCatagory == CASPFlags.Shoes);

            var final_images = new List<Bitmap>();
            var final_geoms = new List<GenericRCOLResource>();

            LoadGameMesh(PreviewSimBody.Head, final_geoms, final_images, lod_level);
            if (!mesh_full_body)
            {
                if (!mesh_tops)
                {
                    LoadGameMesh(PreviewSimBody.Top, final_geoms, final_images, lod_level);
                }
                if (!mesh_bottoms)
                {
                    LoadGameMesh(PreviewSimBody.Bottom, final_geoms, final_images, lod_level);
                }
            }

            if (!mesh_shoes) LoadGameMesh(PreviewSimBody.Feet, final_geoms, final_images, lod_level);                      

            // Kept in a field so later texture updates can overlay the edited texture on it
            // without reloading the mannequin.
            base_texture = Texture.GetOverlay(final_images);

            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
            {
                this._3dPreview.SetMaterial(base_texture);
                this._3dPreview.Remove(MannequinMeshes);
                MannequinMeshes = _3dPreview.AddBodyMesh(final_geoms);
            }));
        }
    
        /// <summary>
        /// Shows the edited part's GEOMs at the given LOD. Mesh projects also display the largest
        /// face count and the largest vertex count among those GEOMs, not their sums, and the
        /// previous part meshes are removed before the new ones are added.
        /// </summary>
        private void UpdatePreviewMesh(int lod_level)
        {
            if (PreviewSimBody == null) return;

            var geoms = GetGeoms(lod_level);

            // count faces and vertices
            if (projectType == ProjectType.Mesh)
            {
                // The first chunk of each RCOL resource is cast to a GEOM block.
                var geom_blocks = geoms.Select(x => x.ChunkEntries.First().RCOLBlock).Cast<GEOM>();
                var poly = geom_blocks.Max(x => x.Faces.Count);
                var vert = geom_blocks.Max(x => x.VertexData.Count);
                this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
                {
                    VertexCountTextBox.Text = vert.ToString();
                    PolygonCountTextBox.Text = poly.ToString();
                }));
            }

            //show body mesh
            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new Action(()=>
            {
                var conv_geoms = new List<GenericRCOLResource>(geoms);
                _3dPreview.Remove(CASPartMeshes);
                CASPartMeshes = _3dPreview.AddBodyMesh(conv_geoms);
            }));
        }

        /// <summary>
        /// Reads the GEOMs of a game CASP from the game files.
        /// </summary>
        private IEnumerable<GenericRCOLResource> GetGeoms(CASPartResourceTS4 casp, int lod_level)
        {
            return this.GetGeoms(game_files, casp, lod_level);
        }

        /// <summary>
        /// Returns an empty list when the CASP is null or has no LOD at that level. Otherwise it
        /// returns one GEOM per key, in key order; each key indexes the CASP's TGI list, and null
        /// entries are skipped.
        /// </summary>
        private IEnumerable<GenericRCOLResource> GetGeoms(IResourceProvider resources, CASPartResourceTS4 casp, int lod_level)
        {
            List<GenericRCOLResource> result = new List<GenericRCOLResource>();
            
             if (casp == null)
            {
                return result;
            }
            
            var lod = casp.LodBlockList.FirstOrDefault(x => x.Level == lod_level);
            if (lod == null)
            {
                Debug.WriteLine("发现没有网格.");
                return result;
            }

            foreach (byte key in lod.LODKeyList)
            {
                TGIBlock tgi = casp.TGIList[key];
                if (tgi != null)
                {
                    var geom = GetGeomFromPackage(resources, tgi.Instance, tgi.ResourceGroup);
                    result.Add(geom);
                }
            }

            return result;
        }

        /// <summary>
        /// Mesh projects read GEOMs from the cloned package, which holds the editable copies; the
        /// other project types read them from the game files.
        /// </summary>
        private IEnumerable<GenericRCOLResource> GetGeoms(int lod_level)
        {
            if (projectType == ProjectType.Mesh)
            {
                return GetGeoms(result_source, (CASPartResourceTS4)currentTarget, lod_level);
            }
            else
            {
                return GetGeoms(game_files, (CASPartResourceTS4)currentTarget, lod_level);
            }
        }

        /// <summary>
        /// Lists LODs in ascending level order and selects the first.
        /// </summary>
        private void LoadLods(CASPartResourceTS4 casp)
        {
            LodComboBox.ItemsSource = casp.LodBlockList.OrderBy(x => x.Level).Select(x => new LodItem(x));
            LodComboBox.SelectedIndex = 0;
        }
        
        /// <summary>
        /// The first swatch is the given CASP's first colour, tied to the given instance. Every
        /// other CASP in the package with a different name and at least one colour adds its first
        /// colour, so CASPs sharing the main part's name are skipped. Ends by making the given CASP
        /// the edit target.
        /// </summary>
        private void LoadSwatches(CASPartResourceTS4 casp, ulong instance)
        {
            SwatchListComboBox.Items.Clear();

            if (casp.SwatchColorCode.Count > 0)
                SwatchListComboBox.Items.Add(new SwatchButton(casp.SwatchColorCode[0].Color, instance));

            foreach (var res in result_source.FindAllByType(ResourceTypes.CASP))
            {
                var casp_item = (CASPartResourceTS4)res.Data;
                if (casp_item.Name == casp.Name) continue; //if same name

                if (casp_item.SwatchColorCode.Count > 0)
                    SwatchListComboBox.Items.Add(new SwatchButton(casp_item.SwatchColorCode[0].Color, res.Instance));
            }

            DeleteCurrentSwatchButton.IsEnabled = true;

            currentTarget = casp;
        }
        
        /// <summary>
        /// Runs when the user leaves the clone page. It takes the selected item, or keeps the
        /// previous one when nothing is selected, clones it into a new package in the background,
        /// loads swatches and LODs on the UI thread, and asks where to save. Cancelling the dialog
        /// or a failed save sets e.Cancel so the wizard stays on this page; success records
        /// package_filename and routes to the edit page.
        /// </summary>
        private void CloneCASChoicePage_OnCommit(object sender, WizardPageConfirmEventArgs e)
        {
            if (selectedItem != null)
            {
                selectedItem.Clear();
            }

            if (CASPItemListView.SelectedItem != null) selectedItem = (CASPItem)CASPItemListView.SelectedItem;

            if (selectedItem == null) return;

            var selectedCASP = selectedItem;

            Debug.WriteLine("0x" + selectedCASP.Instance.ToString("X8"));

            CASPartResourceTS4 casp = null;
            ulong instance = 0ul;
            creatorName = txtBoxName.Text;

            try
            {
                LoadingScreen.Show(this, "克隆 CAS 部分......",
                    () =>
                    {
                        // The retexture flag is derived from the project type, and the instance
                        // CloneEngine returns by ref becomes the first swatch's instance.
                        this.result = CloneEngine.CloneCAS(selectedCASP.CASP, game_files, isReplace, projectType == ProjectType.Retexture, creatorName,
                            isStandalone, selectedCASP.Instance, ref instance);
                        result_source = new PackageResourceProvider(this.result);
                        // LoadSwatches sets the target again once the clone is loaded.
                        currentTarget = null;

                        // The first CASP found in the cloned package is treated as the main part.
                        casp = (CASPartResourceTS4)result_source.FindAllByType(ResourceTypes.CASP).FirstOrDefault().Data;
                        caspItemName = casp.Name;

                        try
                        {
                            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
                            {
                                LoadSwatches(casp, instance);
                                LoadLods(casp);
                            }));
                        }
                        catch (Exception ex)
                        {
                            e.Cancel = true;
                            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
                                ErrorDialog.Show(this, ex)));
                        }
                    });
            }
            catch (Exception ex)
            {
                ErrorDialog.Show(this, ex);
                e.Cancel = true;
                return;
            }
            
            //proceed to save

            SaveFileDialog sfd = new SaveFileDialog();
            sfd.Filter = "DBPF Package|*.package";
            var result = sfd.ShowDialog();
            // Saving needs both a confirmed dialog and a cloned package; otherwise the page change
            // is cancelled.
            if (result == true && this.result != null)
            {
                try {
                    this.result.SaveAs(sfd.FileName);
                    package_filename = sfd.FileName;
                }
                catch (Exception ex)
                {
                    ErrorDialog.Show(this, ex);
                    e.Cancel = true;
                    return;
                }
            }
            else
            {
                e.Cancel = true;
                return;
            }

            e.Page.NextPage = EditCASItemPage;
        }

        /// <summary>
        /// Picks the type list for the project and, only on the first visit, builds caspList from
        /// every CASP in the game files. CASP resources the CASPItem constructor rejects are
        /// skipped. It needs game_files, so indexing must have finished.
        /// </summary>
        private void CloneCASChoicePage_OnLoaded(object sender, RoutedEventArgs e)
        {
            TypeComboBox.ItemsSource = projectType == ProjectType.Mesh ? CASPMeshTypes : CASPartTypes;
            TypeComboBox.SelectedIndex = 0;

            if (!caspList.Any())
            {
                LoadingScreen.Show(this, "正在加载 CAS 部件...", () =>
                {
                    // This local array shadows the field, so the loop adds to the field through
                    // this.caspList.
                    var caspList = game_files.FindAllByType(ResourceTypes.CASP).ToArray();
                    for (int i = 0; i < caspList.Length; i++)
                    {
                        var caspResource = caspList[i];
                        CASPItem caspitem = null;
                        try { caspitem = new CASPItem(game_files, caspResource); }
                        catch (Exception) { continue; }

                        this.caspList.Add(caspitem);
                    }
                });
            }

            UpdateFilters();
        }
        
        /// <summary>
        /// Shows the mesh group only for mesh projects and selects the mannequin from the target's
        /// flags: child gives CU, else male gives YM, else YF. Old meshes are removed first. The
        /// mannequin must load before the texture, because UpdatePreviewTexture overlays onto the
        /// base_texture it builds.
        /// </summary>
        private void EditCASItemPage_OnLoaded(object sender, RoutedEventArgs e)
        {            
            //setup mesh tab
            MeshGroupBox.Visibility = projectType == ProjectType.Mesh ? Visibility.Visible : Visibility.Collapsed;

            SwatchListComboBox.SelectedIndex = 0;

            //determine gender
            var casp = (CASPartResourceTS4)currentTarget;

            var age_flags = (AgeGenderFlagsTS4)casp.AgeGender;
            var is_male = (age_flags & AgeGenderFlagsTS4.Male) != 0;
            var is_child = (age_flags & AgeGenderFlagsTS4.Child) != 0;
            PreviewSimBody = is_child
                ? SimBody.CU
                : is_male
                    ? SimBody.YM
                    : SimBody.YF;

            int lod_level = GetSelectedLodLevel();
            _3dPreview.Remove(MannequinMeshes);
            _3dPreview.Remove(this.CASPartMeshes);
            LoadingScreen.Show(this, "正在加载 3D 预览...", () =>
            {
                LoadMannequinIntoPreview(lod_level);
                UpdatePreviewTexture();
                UpdatePreviewMesh(lod_level);
            });
        }

        /// <summary>
        /// Asks for a colour and has CloneEngine add a new CASP with that swatch to the package,
        /// which becomes the edit target. Selecting the appended swatch raises SelectionChanged,
        /// which looks the CASP up again by its instance.
        /// </summary>
        private void AddSwatchButton_Click(object sender, RoutedEventArgs e)
        {
            //pick color
            var newColorDialog = new System.Windows.Forms.ColorDialog();
            if (newColorDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                var swatchColor = newColorDialog.Color;

                ulong instance=0ul;
                var newCasp = CloneEngine.AddAdditionalTexture(result, (CASPartResourceTS4) currentTarget, new[] {swatchColor}, ref instance);
                currentTarget = newCasp;

                SwatchListComboBox.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
                {
                    //add swatch
                    SwatchListComboBox.Items.Add(new SwatchButton(swatchColor, instance));
                    SwatchListComboBox.SelectedIndex = SwatchListComboBox.Items.Count - 1;
                }));
            }
        }
        
        /// <summary>
        /// Retargets to the CASP whose instance the chosen swatch carries, keeping the old target
        /// when none is found. The texture refreshes only once base_texture exists, so selections
        /// made before the preview loads do not render.
        /// </summary>
        private void SwatchListComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (SwatchListComboBox.SelectedIndex >= 0)
            {
                var swatch = (SwatchButton)SwatchListComboBox.SelectedItem;

                var swatchRes = result_source.FindAll(ResourceTypes.CASP, null, swatch.Instance).FirstOrDefault();
                if (swatchRes != null)
                {
                    currentTarget = (CASPartResourceTS4)swatchRes.Data;
                }
            }

            if (currentTarget != null && base_texture != null)
            {
                LoadingScreen.Show(this, "Updating Preview Texture...", () =>
                {
                    UpdatePreviewTexture();
                });
            }
        }

        /// <summary>
        /// Removes the selected swatch's CASP from the package and falls back to the first
        /// remaining swatch. The button is disabled once one swatch is left, and the count check
        /// keeps the last swatch from being deleted.
        /// </summary>
        private void DeleteCurrentSwatchButton_Click(object sender, RoutedEventArgs e)
         {
            // Delete current swatch & check if the current swatch is not the only swatch
            if (SwatchListComboBox.Items.Count > 1)
            {
                var casp = currentTarget as CASPartResourceTS4;
                var selItem = SwatchListComboBox.SelectedItem as SwatchButton;
                var instance = selItem.Instance;
                result.DeleteResource(result.GetResourceList.Find(tgi => tgi.Instance == instance && tgi.ResourceType == ResourceTypes.CASP));
                currentTarget = null;
                SwatchListComboBox.Items.Remove(selItem);

                var firstItem = SwatchListComboBox.Items[0] as SwatchButton;
                currentTarget = (CASPartResourceTS4) result_source.FindAll(ResourceTypes.CASP).First(tgi => tgi.Instance == firstItem.Instance).Data;
                SwatchListComboBox.SelectedIndex = 0;
                DeleteCurrentSwatchButton.IsEnabled = SwatchListComboBox.Items.Count > 1;
            }
        }

        /// <summary>
        /// Builds and binds the animation list only on the first visit, or when the earlier list
        /// came out empty.
        /// </summary>
        private void AnimationClonePage_OnLoaded(object sender, RoutedEventArgs e)
        {
            if (clipList == null || !clipList.Any())
            {
                LoadingScreen.Show(this, "Indexing Animations...",
                    () =>
                    {
                        clipList = game_file_table.AnimationItems.Select(x => new AnimationItem(x, game_files)).OrderBy(x => x.Metadata.Name);
                        this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
                        {
                            this.AnimationSelectListBox.ItemsSource = this.clipList;
                        }));
                    });
            }
        }

        /// <summary>
        /// Each keystroke replaces the list view's filter predicate, so only the current text
        /// applies.
        /// </summary>
        private void FilterAnimationField_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Narrows the clip list to the names that hold the filter text, ignoring case.
            AnimationSelectListBox.Items.Filter = x => ((AnimationItem)x).Metadata.Name.ToLower().Contains(FilterAnimationField.Text.ToLower());
        }

        /// <summary>
        /// Hook which executes when the user leaves a finishes animation page
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void AnimationClonePage_OnCommit(object sender, WizardPageConfirmEventArgs e)
        {
            // Returns early when the wizard was cancelled.
            if (cancelled) return;
            Debug.WriteLine("触发动画");
        }
        
        /// <summary>
        /// The project type comes from the button's Tag and is stored before the creator name is
        /// checked, so it stays set even when an empty name stops navigation. Mesh and Retexture go
        /// to the clone page and Animation to its own page. Existing opens a package, edits its
        /// first CASP as a mesh project (or a retexture when the package has no GEOMs), and jumps
        /// to the edit page; a package without any CASP leaves the wizard where it is.
        /// </summary>
        private void ProjectSelect_Click(object sender, RoutedEventArgs e)
        {
            Button btn = (Button)sender;
            ProjectType type = (ProjectType)Enum.Parse(typeof(ProjectType), btn.Tag.ToString());
            projectType = type;

            if (string.IsNullOrEmpty(txtBoxName.Text))
            {
                MessageBox.Show(this, "请为你的作品输入一个名称");
                return;
            }

            switch (type)
            {
                case ProjectType.Mesh:
                    Wizard.NextPage(CloneCASChoicePage);
                    break;

                case ProjectType.Retexture:
                    Wizard.NextPage(CloneCASChoicePage);
                    break;

                case ProjectType.Animation:
                    Wizard.NextPage(AnimationClonePage);
                    break;

                case ProjectType.Existing:

                    OpenFileDialog ofd = new OpenFileDialog() { Filter = "DBPF Package|*.package" };
                    var success = ofd.ShowDialog();
                    if (success == true && ofd.FileName != null)
                    {
                        package_filename = ofd.FileName;
                        result = Package.OpenPackage(0, ofd.FileName, true);
                        result_source = new PackageResourceProvider(result);
                        var caspItem = result_source.FindAllByType(ResourceTypes.CASP).FirstOrDefault();
                        if (caspItem != null)
                        {
                        selectedItem = new CASPItem(game_files, caspItem);
                        currentTarget = (CASPartResourceTS4)caspItem.Data;
                        caspItemName = caspItem.Name;
                        projectType = ProjectType.Mesh;
                        if (!result_source.FindAllByType(ResourceTypes.GEOM).Any()) projectType = ProjectType.Retexture;

                        LoadSwatches((CASPartResourceTS4)currentTarget, caspItem.Instance);
                        LoadLods((CASPartResourceTS4)currentTarget);

                        Wizard.NextPage(EditCASItemPage);
                        }
                    }

                    break;
                default:
                    // Any other type sends the next step back to the first page.
                    Wizard.CurrentPage.NextPage = Wizard.Pages[0];
                    break;
            }
        }
        
        /// <summary>
        /// A fresh visit to the project type page clears the cancel flag from an earlier project.
        /// </summary>
        private void SelectProjectTypePage_OnLoaded(object sender, RoutedEventArgs e)
        {
            cancelled = false;
        }
        
        private void ckbStandalone_CheckChanged(object sender, RoutedEventArgs e)
        {
            this.isStandalone = (this.ckbStandalone.IsChecked == true);
        }

        /// <summary>
        /// Replace mode turns standalone off and locks its checkbox; clearing replace unlocks it
        /// without re-checking it.
        /// </summary>
        private void ckbReplace_CheckChanged(object sender, RoutedEventArgs e)
        {
            this.isReplace = (this.ckbReplace.IsChecked == true);
            if (this.ckbReplace.IsChecked == true)
            {
                this.isStandalone = false;
                this.ckbStandalone.IsChecked = false;
                this.ckbStandalone.IsEnabled = false;
            }
            else
            {
                this.ckbStandalone.IsEnabled = true;
            }
        }
        #endregion Private_Methods

        /// <summary>
        /// Combo entry whose Name is displayed, through ToString, and whose Value is the code
        /// UpdateFilters matches against item names.
        /// </summary>
        public class ListChoice
        {
            #region Public_Properties

            public string Name { get; set; }
            public string Value { get; set; }

            #endregion Public_Properties

            #region Public_Methods

            public override string ToString()
            {
                return Name;
            }

            #endregion Public_Methods
        }

        /// <summary>
        /// Wraps a LOD entry so the combo shows it as "LOD " followed by its level.
        /// </summary>
        public class LodItem
        {
            public LodItem(CASPartResourceTS4.LODInfoEntry lod_entry)
            {
                LodEntry = lod_entry;
            }

            public CASPartResourceTS4.LODInfoEntry LodEntry { get; set; }

            public override string ToString()
            {
                return "LOD " + LodEntry.Level;
            }
        }

        /// <summary>
        /// Swatch entry. The colour is converted to a WPF colour with alpha dropped, and Instance
        /// ties the swatch to its CASP in the package. Name is the colour's name in upper case; for
        /// colours without a known name, System.Drawing gives hex ARGB digits.
        /// </summary>
        private class SwatchButton
        {
            public SwatchButton(System.Drawing.Color color, ulong instance)
            {
                Swatch = System.Windows.Media.Color.FromRgb(color.R, color.G, color.B);
                Instance = instance;
                Name = color.Name.ToUpper();
            }

            public System.Windows.Media.Color Swatch { get; set; }
            public ulong Instance { get; private set; }
            public string Name { get; private set; }
        }

        #region Rendering
        /// <summary>
        /// Merged mannequin texture. It stays null until the edit page first loads the preview, and
        /// swatch selection checks that null before refreshing.
        /// </summary>
        private Bitmap base_texture;

        /// <summary>
        /// Null until the edit page picks a body; the preview methods return early while it is
        /// null.
        /// </summary>
        private SimBody PreviewSimBody;
        /// <summary>
        /// Scene handles kept so the previous mannequin and part meshes can be removed before new
        /// ones are added.
        /// </summary>
        IEnumerable<SceneMesh> MannequinMeshes;
        IEnumerable<SceneMesh> CASPartMeshes;
        #endregion Rendering

        /// <summary>
        /// Saves the creator name so Window_Loaded can restore it on the next start.
        /// </summary>
        private void mainWindow_Closing(object sender, CancelEventArgs e)
        {
            Properties.Settings.Default.CreatorName = this.txtBoxName.Text;
            Properties.Settings.Default.Save();
        }

        /// <summary>
        /// A selection index of -1, such as after the items are reset, is ignored; any real choice
        /// rebuilds the part mesh at that level.
        /// </summary>
        private void LodComboBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (LodComboBox.SelectedIndex < 0) return;
            var lodLevel = GetSelectedLodLevel();
            UpdatePreviewMesh(lodLevel);
        }
    }
}
