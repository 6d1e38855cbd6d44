/*
 * Turns a span of a video into a GIF by running the bundled ffmpeg, and optionally gifsicle
 * afterwards, as child processes. Choosing, typing or dropping an input file makes ffprobe read
 * its duration, which fills the start and end boxes and bounds validation. Convert validates the
 * form, builds one ffmpeg command line and returns at once. The Exited handler is raised off the
 * UI thread and goes back through the Dispatcher to reset the progress display, show the captured
 * stderr on failure, or start gifsicle on the same output file. Both runs share currentProcess, so
 * one child is tracked at a time.
 */
using System.Windows;
using System.Windows.Controls;
using System.Diagnostics;
using System.Windows.Media;
using System;
using System.Text.RegularExpressions;
using System.IO;
using System.Reflection;
using System.Globalization;
using System.Windows.Input;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace GifConverter
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Whichever child process is running now, ffmpeg or gifsicle. The exit handlers read its
        /// exit code and close it, and OptimizeGif replaces it.
        /// </summary>
        private Process currentProcess = null;
        /// <summary>
        /// Seconds reported by ffprobe. It is 0 when probing fails, which ValidateInput treats as a
        /// broken file.
        /// </summary>
        private double currentInputDuration = 0.0;
        /// <summary>
        /// Start and end seconds parsed by ValidateInput and read by ButtonConvert_Click to build
        /// -ss and -t.
        /// </summary>
        private double currentStartTime = 0.0;
        private double currentEndTime = 0.0;
        /// <summary>
        /// Last non-empty line ffmpeg wrote to stderr, shown in the error dialog when it exits with
        /// a non-zero code.
        /// </summary>
        private string lastErrorOutput = "";
        /// <summary>
        /// White is the normal text box background and the solid stroke of the active drop box.
        /// Grey is the idle dashed stroke. Red marks invalid fields and a failed run.
        /// </summary>
        private SolidColorBrush primaryColorBrush = Brushes.White;
        private SolidColorBrush secondaryColorBrush = (SolidColorBrush)(new BrushConverter().ConvertFrom("#FF6A6A6A"));
        private SolidColorBrush errorColorBrush = Brushes.Red;
        
        public MainWindow()
        {
            InitializeComponent();
        }
        
        /// <summary>
        /// Shows the error dialog centred on this window; ShowDialog blocks until the user closes
        /// it.
        /// </summary>
        private void ShowErrorMessage(string title, string errorMessage)
        {
            ErrorWindow ew = new ErrorWindow();
            ew.TextBoxError.Text = errorMessage;
            ew.LabelErrorTitle.Content = title;
            ew.Owner = this;
            ew.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ew.ShowDialog();
        }

        /// <summary>
        /// Runs gifsicle on the finished GIF, giving the same path as input and as -o output so the
        /// file is rewritten in place. It does not wait; OnOptimizationProcessExit ends the
        /// progress display.
        /// </summary>
        private void OptimizeGif()
        {
            ProcessStartInfo startInfoOptimizer = new ProcessStartInfo();
            startInfoOptimizer.CreateNoWindow = true;
            startInfoOptimizer.UseShellExecute = false;

            startInfoOptimizer.FileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "gifsicle\\gifsicle.exe");
            // Quotes are stripped from the path before it is wrapped in quotes, so an embedded
            // quote cannot end the argument early.
            startInfoOptimizer.Arguments = "\"" + TextBoxOutputPath.Text.Replace("\"", "") + "\" ";
            startInfoOptimizer.Arguments += "-o \"" + TextBoxOutputPath.Text.Replace("\"", "") + "\" ";
            startInfoOptimizer.Arguments += "-O2 --lossy";

            currentProcess = Process.Start(startInfoOptimizer);
            // Exited is raised only when EnableRaisingEvents is true.
            currentProcess.EnableRaisingEvents = true;
            currentProcess.Exited += OnOptimizationProcessExit;
        }

        /// <summary>
        /// Called on a worker thread when gifsicle ends, so the UI reset goes through
        /// Dispatcher.Invoke. Its exit code is not checked.
        /// </summary>
        private void OnOptimizationProcessExit(object sender, EventArgs e)
        {
            Dispatcher.Invoke(new Action(() =>
            {
                HideConversionInProgress();
            }));

            currentProcess.Close();
        }
        
        /// <summary>
        /// ffmpeg writes progress and errors to stderr line by line. Each non-empty line overwrites
        /// the previous one, so only the last is kept. A null Data marks the end of the stream.
        /// </summary>
        private void OnErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            if (e.Data == null || e.Data.Length <= 0)
                return;

            lastErrorOutput = e.Data;
        }

        private void ShowConversionInProgress()
        {
            ButtonConvert.IsEnabled = false;
            ButtonConvert.Content = "In Progress...";
            ProgressBarConvert.Visibility = Visibility.Visible;
            ProgressBarConvert.Foreground = Brushes.Green;
            ProgressBarConvert.Value = 0;
            ProgressBarConvert.IsIndeterminate = true;
        }

        private void HideConversionInProgress()
        {
            ButtonConvert.Content = "Convert";
            ButtonConvert.IsEnabled = true;
            ProgressBarConvert.IsIndeterminate = false;
            ProgressBarConvert.Visibility = Visibility.Hidden;
        }
        
        /// <summary>
        /// Runs on a worker thread when ffmpeg exits. With optimization off, the UI is reset at
        /// once. With it on, the progress bar stays up for gifsicle unless ffmpeg failed.
        /// </summary>
        private void OnConvertProcessExit(object sender, EventArgs e)
        {
            Dispatcher.Invoke(new Action(() =>
            {
                if (CheckBoxOptimizeFileSize.IsChecked == false)
                {
                    HideConversionInProgress();
                }

                // A failed run turns the progress bar into a full red bar and shows the last
                // stderr line.
                if (currentProcess.ExitCode != 0)
                {
                    HideConversionInProgress();

                    ProgressBarConvert.Visibility = Visibility.Visible;
                    ProgressBarConvert.Foreground = errorColorBrush;
                    ProgressBarConvert.Value = 100;

                    ShowErrorMessage("FFmpeg Error", lastErrorOutput);
                }
            }));

            // The exit code is read before Close, which releases the process's information. Invoke
            // is synchronous, so the first block has finished by then.
            bool errored = currentProcess.ExitCode != 0;
            currentProcess.Close();

            if (!errored)
            {
                // OptimizeGif overwrites currentProcess, so ffmpeg's handle is closed before
                // gifsicle starts.
                Dispatcher.Invoke(new Action(() =>
                {
                    if (CheckBoxOptimizeFileSize.IsChecked == true)
                    {
                        OptimizeGif();
                    }
                }));
            }
        }

        private void ButtonBrowseInputPath_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog openFilePicker = new Microsoft.Win32.OpenFileDialog();
            openFilePicker.Filter = "Video files" +
                "(*.mp4;*.avi;*.mpg;*.mpeg;*.dvd;*.vob;*.mov;*.dv;*.ogg;*.ogv;*.mkv;*.flv;*.webm)" +
                "| *.mp4;*.avi;*.mpg;*.mpeg;*.dvd;*.vob;*.mov;*.dv;*.ogg;*.ogv;*.mkv;*.flv;*.webm | All files(*.*) | *.*";

            // Opens the picker in the folder of the current input path, if one is typed.
            if (TextBoxInputPath.Text.Length > 0)
            {
                openFilePicker.InitialDirectory = Path.GetDirectoryName(TextBoxInputPath.Text);
            }

            if (openFilePicker.ShowDialog() == true)
            {
                TextBoxInputPath.Text = openFilePicker.FileName;
            }
        }

        private void ButtonBrowseOutputPath_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog saveFilePicker = new Microsoft.Win32.OpenFileDialog();
            saveFilePicker.DefaultExt = "gif";
            saveFilePicker.Filter = "Gif files(*.gif)| *.gif; | All files(*.*) | *.*";
            // With CheckFileExists off, the user can type a name for a GIF that does not exist
            // yet.
            saveFilePicker.CheckFileExists = false;

            if (TextBoxOutputPath.Text.Length > 0)
            {
                saveFilePicker.InitialDirectory = Path.GetDirectoryName(TextBoxOutputPath.Text);
            }

            if (saveFilePicker.ShowDialog() == true)
            {
                TextBoxOutputPath.Text = saveFilePicker.FileName;
            }
        }

        /// <summary>
        /// Setting Value inside the handler raises ValueChanged once more with the rounded value,
        /// which rounds to itself, so it stops there. For example, 23.6 becomes 24.
        /// </summary>
        private void SliderFPS_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            SliderFPS.Value = Math.Round(e.NewValue, 0);
        }

        /// <summary>
        /// Probes only once the text names an existing file, so a partly typed path does nothing.
        /// </summary>
        private void TextBoxInputPath_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!File.Exists(TextBoxInputPath.Text))
            {
                return;
            }

            ProbeDuration();
        }

        /// <summary>
        /// Runs ffprobe synchronously on the UI thread and reads the container duration in seconds.
        /// </summary>
        private void ProbeDuration()
        {
            ProcessStartInfo startInfoDurationProbe = new ProcessStartInfo()
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                FileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ffmpeg\\ffprobe.exe"),
                Arguments = "-i \"" + TextBoxInputPath.Text.Replace("\"", "") + "\" " +
                "-show_entries format=duration -v quiet -of csv=\"p = 0\""
            };
            startInfoDurationProbe.RedirectStandardOutput = true;

            Process probeDurationProcess = Process.Start(startInfoDurationProbe);
            probeDurationProcess.WaitForExit();
            // Keeps only digits and dots, dropping the line break and any other characters. An
            // output of 12.480000 followed by a newline becomes 12.480000.
            string durationOutput = Regex.Replace(probeDurationProcess.StandardOutput.ReadToEnd(), "[^.0-9]", "");
            probeDurationProcess.Close();

            // On success the span is reset to the whole video, for example start 0.0 and end
            // 12.48. On failure TryParse leaves currentInputDuration at 0 and the boxes keep their
            // text.
            if (Double.TryParse(durationOutput, NumberStyles.Any, CultureInfo.InvariantCulture, out currentInputDuration))
            {
                TextBoxStartTime.Text = "0.0";
                TextBoxEndTime.Text = currentInputDuration.ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Checks the fields in order and stops at the first failure, painting only that box red
        /// and showing one dialog. Boxes checked before it are reset to white. On success the
        /// parsed times are left in currentStartTime and currentEndTime.
        /// </summary>
        private bool ValidateInput()
        {
            // A duration within 0.0001 of zero means probing failed or found no length.
            if (!File.Exists(TextBoxInputPath.Text) || Math.Abs(currentInputDuration) <= 0.0001)
            {
                TextBoxInputPath.Background = errorColorBrush;
                ShowErrorMessage("Input Error", "Invalid or broken video file.");
                return false;
            }
            else
            {
                TextBoxInputPath.Background = primaryColorBrush;
            }

            // Any character other than digits and / * - + fails, so 480 and -1 pass while letters
            // or spaces do not. The text goes into the ffmpeg scale filter unchanged.
            if (Regex.IsMatch(TextBoxResolutionX.Text, @"[^\/\*\-\+0-9]"))
            {
                TextBoxResolutionX.Background = errorColorBrush;
                ShowErrorMessage("Resolution Error", "Invalid resolution. You may use 0-9 and */-+.");
                return false;
            }
            else
            {
                TextBoxResolutionX.Background = primaryColorBrush;
            }

            if (Regex.IsMatch(TextBoxResolutionY.Text, @"[^\/\*\-\+0-9]"))
            {
                TextBoxResolutionY.Background = errorColorBrush;
                ShowErrorMessage("Resolution Error", "Invalid resolution. You may use 0-9 and */-+.");
                return false;
            }
            else
            {
                TextBoxResolutionY.Background = primaryColorBrush;
            }

            // The invariant culture makes the dot the decimal mark whatever the system locale is.
            if (!Double.TryParse(TextBoxStartTime.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out currentStartTime))
            {
                TextBoxStartTime.Background = errorColorBrush;
                ShowErrorMessage("Timing Error", "Invalid start time.");
                return false;
            }
            else
            {
                TextBoxStartTime.Background = primaryColorBrush;
            }

            if (!Double.TryParse(TextBoxEndTime.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out currentEndTime))
            {
                TextBoxEndTime.Background = errorColorBrush;
                ShowErrorMessage("Timing Error", "Invalid end time.");
                return false;
            }
            else
            {
                TextBoxEndTime.Background = primaryColorBrush;
            }

            // Equal times pass this check and give -t 0.
            if (currentStartTime > currentEndTime)
            {
                TextBoxStartTime.Background = errorColorBrush;
                ShowErrorMessage("Timing Error", "Start time may not be bigger than end time.");
                return false;
            }
            else 
            {
                TextBoxStartTime.Background = primaryColorBrush;
            }

            // The 0.0001 margin lets the end equal the probed duration after its text round trip,
            // for example 12.48 against a duration of 12.48.
            if (currentEndTime > currentInputDuration + 0.0001)
            {
                TextBoxEndTime.Background = errorColorBrush;
                ShowErrorMessage("Timing Error", "End time is bigger than video duration.");
                return false;
            }
            else
            {
                TextBoxEndTime.Background = primaryColorBrush;
            }

            return true;
        }

        /// <summary>
        /// Starts ffmpeg on the chosen span without waiting. OnConvertProcessExit resets the UI,
        /// shows the failure or starts the optimizer.
        /// </summary>
        private void ButtonConvert_Click(object sender, RoutedEventArgs e)
        {
            if (!ValidateInput())
            {
                return;
            }

            ShowConversionInProgress();
            // Emptied so the error dialog shows this run's line, not an earlier one's.
            lastErrorOutput = "";

            ProcessStartInfo startInfoConverter = new ProcessStartInfo();
            startInfoConverter.CreateNoWindow = true;
            startInfoConverter.UseShellExecute = false;
            startInfoConverter.RedirectStandardError = true;

            startInfoConverter.FileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ffmpeg\\ffmpeg.exe");
            // -y overwrites an existing GIF, since nothing would answer ffmpeg's question.
            startInfoConverter.Arguments = "-y -ss " + currentStartTime.ToString(CultureInfo.InvariantCulture) + " ";
            // The duration is end minus start: start 2 and end 5.5 give -t 3.5. Placing -ss before
            // -i seeks in the input.
            startInfoConverter.Arguments += "-t " + (currentEndTime - currentStartTime).ToString(CultureInfo.InvariantCulture) + " ";
            startInfoConverter.Arguments += "-i \"" + TextBoxInputPath.Text.Replace("\"", "") + "\" ";
            // The whole filter chain is one quoted -vf argument. fps and scale come first, and the
            // palette steps, if chosen, are appended to them.
            startInfoConverter.Arguments += "-vf \"fps=" + SliderFPS.Value.ToString(CultureInfo.InvariantCulture) + ",scale=" +
                TextBoxResolutionX.Text + ":" + TextBoxResolutionY.Text;
            if (CheckBoxCustomPalette.IsChecked == true)
            {
                // One copy of the frames makes the palette, which the other copy is then mapped to.
                startInfoConverter.Arguments += ",split[s0][s1];[s0]palettegen=max_colors=" +
                    SliderMaxColors.Value.ToString(CultureInfo.InvariantCulture) + "[p];[s1][p]paletteuse=dither=" +
                    ((ComboBoxItem)ComboBoxDithering.SelectedItem).Content;
            }
            // 0 loops forever, -1 plays once.
            startInfoConverter.Arguments += "\" -loop " + (CheckBoxLoop.IsChecked == true ? "0" : "-1") + " ";
            startInfoConverter.Arguments += "\"" + TextBoxOutputPath.Text.Replace("\"", "") + "\"";

            // Stderr is read asynchronously, line by line, into lastErrorOutput.
            // BeginErrorReadLine follows Start and the handler subscription.
            currentProcess = Process.Start(startInfoConverter);
            currentProcess.EnableRaisingEvents = true;
            currentProcess.Exited += OnConvertProcessExit;
            currentProcess.ErrorDataReceived += OnErrorDataReceived;
            currentProcess.BeginErrorReadLine();
        }

        private void ButtonExit_Click(object sender, RoutedEventArgs e)
        {
            // Shutdown ends the whole application, not just this window.
            App.Current.Shutdown();
        }

        private void ButtonMinimize_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }
        
        private void GridDragWindowArea_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down.
            if (e.ChangedButton == MouseButton.Left)
                DragMove();
        }

        private void SliderMaxColors_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            SliderMaxColors.Value = Math.Round(e.NewValue, 0);
        }

        private void CheckBoxCustomPalette_Unchecked(object sender, RoutedEventArgs e)
        {
            // Checked and Unchecked can fire while InitializeComponent is still building the
            // window, before the palette controls exist.
            if (!IsInitialized) 
            { 
                return; 
            }
            
            LabelMaxColors.Visibility = Visibility.Hidden;
            LabelMaxColorsValue.Visibility = Visibility.Hidden;
            SliderMaxColors.Visibility = Visibility.Hidden;

            LabelDithering.Visibility = Visibility.Hidden;
            ComboBoxDithering.Visibility = Visibility.Hidden;
        }

        private void CheckBoxCustomPalette_Checked(object sender, RoutedEventArgs e)
        {
            if (!IsInitialized)
            {
                return;
            }

            LabelMaxColors.Visibility = Visibility.Visible;
            LabelMaxColorsValue.Visibility = Visibility.Visible;
            SliderMaxColors.Visibility = Visibility.Visible;

            LabelDithering.Visibility = Visibility.Visible;
            ComboBoxDithering.Visibility = Visibility.Visible;
        }
        
        private void LabelVersion_Initialized(object sender, EventArgs e)
        {
            Version version = Assembly.GetExecutingAssembly().GetName().Version;
            LabelVersion.Content = String.Format("v{0}", version.ToString(3));
        }

        private void ButtonAbout_Click(object sender, RoutedEventArgs e)
        {
            InfoWindow iw = new InfoWindow();
            iw.Owner = this;
            iw.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            iw.ShowDialog();
        }

        #region Drag and Drop
        /// <summary>
        /// Copy tells the drag source that a drop here copies the file. The box turns solid white
        /// while the drag is over it.
        /// </summary>
        private void ShowDragEffects(DragEventArgs e, Rectangle box)
        {
            e.Effects = DragDropEffects.Copy;
            box.StrokeDashArray = null;
            box.Stroke = primaryColorBrush;
        }

        private void HideDragEffects(DragEventArgs e, Rectangle box)
        {
            // Restores the idle dashed grey border; a single 4 gives equal dashes and gaps.
            box.StrokeDashArray = new DoubleCollection { 4 };
            box.Stroke = secondaryColorBrush;
        }

        /// <summary>
        /// Only the first of several dropped files is used. Drops that carry no file paths are
        /// ignored.
        /// </summary>
        private void FillTextBoxWithDrop(DragEventArgs e, TextBox textBoxToFill)
        {
            string[] droppedFiles = null;

            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                droppedFiles = e.Data.GetData(DataFormats.FileDrop) as string[];
            }

            if (droppedFiles == null || droppedFiles.Length == 0)
            {
                return;
            }

            textBoxToFill.Text = droppedFiles[0];
        }

        private void FileDragInput_DragEnter(object sender, DragEventArgs e)
        {
            ShowDragEffects(e, FileDragInput);
            e.Handled = true;
        }

        private void FileDragInput_DragLeave(object sender, DragEventArgs e)
        {
            HideDragEffects(e, FileDragInput);
            e.Handled = true;
        }
        /// <summary>
        /// Keeps the copy effect and the highlight while the pointer moves over the box. Handled
        /// stops the event from routing further.
        /// </summary>
        private void FileDragInput_DragOver(object sender, DragEventArgs e)
        {
            ShowDragEffects(e, FileDragInput);
            e.Handled = true;
        }

        private void FileDragInput_Drop(object sender, DragEventArgs e)
        {
            HideDragEffects(e, FileDragInput);
            // Setting the input text raises TextChanged, which probes the dropped file's duration.
            FillTextBoxWithDrop(e, TextBoxInputPath);
            e.Handled = true;
        }



        #endregion
    }
}
