/*
 * Holds the state behind one preview window for an image capture task: the latest camera frame,
 * the measurement groups drawn over it and the selected group. DrawGroupData stores the canvas
 * that AddGroup and RemoveCurrentGroup later draw on, and it hooks each stored group's mouse-enter
 * handler. CloseWindow unhooks those handlers again. Hovering a shape, or running the calculation
 * command, passes the current frame and one group to the task's CCT calculation and turns the
 * returned values into text. The window's mouse and key handlers drive the selection,
 * highlighting, context menu, adding and deleting.
 */
using Evvarix.Helpers;
using MvvmFoundation.Wpf;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace SyreTra.UserControls
{
    class ImagePreviewViewModel : MvvmFoundation.Wpf.ObservableObject
    {
        #region properties

        ImageCaptureTaskBase _task;
        public ImageCaptureTaskBase Task => _task;

        BitmapImage _imageSource;
        public BitmapImage ImageSource
        {
            get => _imageSource;
            set
            {
                _imageSource = value;
                // Each new camera frame replaces the bound image, and the change is announced so
                // the view redraws it.
                RaisePropertyChanged("ImageSource");
            }
        }

        ImageCaptureGroupData _currentImageCaptureGroup;
        public ImageCaptureGroupData CurrentImageCaptureGroup
        {
            get => _currentImageCaptureGroup;
            // Null is ignored, so once a group has been selected there is a current group until
            // it is deleted.
            set
            {
                if (value != null)
                {
                    _currentImageCaptureGroup = value;
                }
            }
        }
        #endregion

        public ImagePreviewViewModel(ImageCaptureTaskBase t)
        {
            this._task = t;
        }

        Canvas _canvas;
        public ContextMenu ShapeContextMenu;

        /// <summary>
        /// The window calls this once, when the first frame arrives, so the groups are drawn on the
        /// canvas that already shows the image. Any exception stops the loop silently, and groups
        /// after that point are neither drawn nor hooked.
        /// </summary>
        public void DrawGroupData(Canvas c)
        {
            try
            {
                _canvas = c;
                foreach (ImageCaptureGroupData item in _task.ImagetaskData.GroupData)
                {
                    item.Draw(c);
                    item.MouseEnter += this.OnMouseEnter;
                }
            }
            catch (Exception)
            {
            }
        }

        public void CloseWindow()
        {
            // Each link is checked, so closing a window whose task has no group data does nothing.
            if (_task != null &&_task.ImagetaskData != null && _task.ImagetaskData.GroupData != null)
            {
                // remove mouse event handler for a propper garbage collection
                foreach (ImageCaptureGroupData item in _task.ImagetaskData.GroupData)
                {
                    item.MouseEnter -= this.OnMouseEnter;
                }
            }
        }

        /// <summary>
        /// The sender's Tag holds its group. The tooltip is replaced only when the sender is a
        /// Shape and the calculation succeeds; otherwise any earlier tooltip stays.
        /// </summary>
        private void OnMouseEnter(object sender, MouseEventArgs e)
        {
            // calculate the CCT
            string msg = string.Empty;
            // if CCT calculation was successful then set tool tip
            if (CalcActualCCT((ImageCaptureGroupData)(sender as FrameworkElement).Tag, ref msg))
            {
                if (sender is Shape)
                {
                    (sender as Shape).ToolTip = msg;
                }
            }
        }

        #region Commands

        public ICommand ShowPropertiesWindowCommand
        {
            // Each read builds a new RelayCommand; these commands back the shape context menu,
            // whose DataContext is this object.
            get { return new RelayCommand(() => { ShowPropertiesWindow(); }); }
        }

        public ICommand CalcActualCCTCommand
        {
            get { return new RelayCommand(() => { CalcActualCCTAndShowMessageBox(); }); }
        }

        public ICommand DeleteCommand
        {
            get { return new RelayCommand(() => { this.RemoveCurrentGroup(); }); }
        }

        #endregion

        /// <summary>
        /// Calculates the CCT for the selected area
        /// </summary>
        /// <param name="g">The Shape which marks the measurement area</param>
        /// <param name="Result">The resulting message string</param>
        /// <returns>True if calculation was successful otherwise false</returns>
        private bool CalcActualCCT(ImageCaptureGroupData g, ref string Result)
        {
            // With no frame or no group this returns false and leaves Result untouched. Example of
            // the text: CCT 5500.4, duv 0.0034 and x 0.3127 give "CCT: 5500K duv: 0.00" and "x:
            // 0.313".
            bool retVal = false;
            if (ImageSource != null && g != null)
            {
                RGB resultRgb = new RGB(0, 0, 0);
                CCTDuv resultCCT = new CCTDuv();
                
                CIECoords resultxy = new CIECoords(0, 0);

                // calculate the CCT
                retVal = _task.CalcCCT(ImageSource, g, ref resultRgb, ref resultCCT, ref resultxy);
                if (retVal)
                {
                    // create the message
                    Result = string.Format("CCT: {0:0}K duv: {1:0.00}\r\nx: {2:0.000} y: {3:0.000}\r\nR: {4} G: {5} B: {6}",
                                            resultCCT.CCT, resultCCT.duv, resultxy.x, resultxy.y, resultRgb.r, resultRgb.g, resultRgb.b);
                }
            }
            return retVal;
        }

        /// <summary>
        /// Uses the current group; if none is selected the calculation returns false and no message
        /// box appears.
        /// </summary>
        private void CalcActualCCTAndShowMessageBox()
        {
            // get the message
            string msg = string.Empty;

            // only show the message when calculation was successful
            if (CalcActualCCT(_currentImageCaptureGroup, ref msg))
            {
                // show the message
                MessageBox.Show(msg, "Calculation", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }


        ImageGroupDataPropertyWindow _propWndGrp;
        ImageCaptureTaskPropertyWindow _propWndTask;

        private void ShowPropertiesWindow()
        {
            // The group window is used while a group is selected. Because the setter ignores null,
            // the task window appears only before the first selection or after a deletion.
            if (_currentImageCaptureGroup != null)
            {
                // DataContext is set only when the window is built, but PropWindowClosed clears
                // the field on close, so each later call binds a fresh window to the group that is
                // current then.
                if (_propWndGrp == null)
                {
                    _propWndGrp = new ImageGroupDataPropertyWindow();
                    _propWndGrp.DataContext = _currentImageCaptureGroup;
                    _propWndGrp.ShowAtActualPosition = true;
                    _propWndGrp.Closed += PropWindowClosed;
                }

                _propWndGrp.ShowDialog();
            }
            else
            {
                if (_propWndTask == null)
                {
                    _propWndTask = new ImageCaptureTaskPropertyWindow();
                    _propWndTask.DataContext = _task;
                    _propWndTask.ShowAtActualPosition = true;
                    _propWndTask.Closed += PropWindowClosed;
                }

                _propWndTask.ShowDialog();
            }
        }


        /// <summary>
        /// Both fields are cleared whichever window closed; only one of them is open at a time
        /// because each is shown modally.
        /// </summary>
        private void PropWindowClosed(object sender, EventArgs e)
        {
            _propWndTask = null;
            _propWndGrp = null;
        }

        /// <summary>
        /// highlights a selected group, so the user can distingquish it from the other groups
        /// </summary>
        public void HightLightSelectedGroup()
        {
            // Groups are matched by ID rather than by reference, and every group is updated. As a
            // result only the selected one stays highlighted, and with no selection all are
            // cleared.
            foreach (ImageCaptureGroupData item in _task.ImagetaskData.GroupData)
            {
                if (_currentImageCaptureGroup != null)
                {
                    if (item.ID == _currentImageCaptureGroup.ID)
                    {
                        item.Highlight(true);
                    }
                    else
                    {
                        item.Highlight(false);
                    }
                }
                else
                {
                    item.Highlight(false);
                }
            }
        }

        public void ShowContextMenu()
        {
            try
            {
                if (ShapeContextMenu != null || _currentImageCaptureGroup != null)
                {
                    // The window enables the menu only when setup is allowed, so a read-only
                    // preview never opens it. Exceptions are swallowed.
                    if (ShapeContextMenu.IsEnabled)
                    {
                        ShapeContextMenu.IsOpen = true;
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        public void RemoveCurrentGroup()
        {
            // The group is taken off the canvas and out of the task data, and the current
            // selection is cleared.
            if (_currentImageCaptureGroup != null)
            {
                // Uses the canvas stored by DrawGroupData. Unhooking the handler stops a removed
                // shape from still triggering CCT tooltips.
                _currentImageCaptureGroup.Remove(_canvas);
                _task.ImagetaskData.GroupData.Remove(_currentImageCaptureGroup);
                _currentImageCaptureGroup.MouseEnter -= this.OnMouseEnter;
                _currentImageCaptureGroup = null;
            }
        }

        public void AddGroup(Point p, Shape s, CaptureAlgorithm c)
        {
            // The new ID comes from the last element rather than the largest one. Example: IDs 0,
            // 1, 4 give 5, and an empty list gives 0.
            int id = 0;
            
            if (_task.ImagetaskData.GroupData.Count > 0)
            {
                id = _task.ImagetaskData.GroupData.Last().ID + 1;
            }

            _currentImageCaptureGroup = new ImageCaptureGroupData(id,_task);
            _currentImageCaptureGroup.Algorithm = c;
            _currentImageCaptureGroup.MouseEnter += this.OnMouseEnter;
            

            // POINT ignores the dragged size and always stores a 5 by 5 rectangle at the top-left
            // corner. CIRCLE uses the height for both sides, so a 40 wide, 30 tall drag becomes 30
            // by 30. The int casts truncate, so 12.7 becomes 12.
            if (c == CaptureAlgorithm.POINT)
            {
                _currentImageCaptureGroup.Rect = new System.Drawing.Rectangle((int)p.X, (int)p.Y, 5, 5);
            }
            else if (c == CaptureAlgorithm.CIRCLE)
            {
                _currentImageCaptureGroup.Rect = new System.Drawing.Rectangle((int)p.X, (int)p.Y, (int)s.Height, (int)s.Height);
            }
            else if (c == CaptureAlgorithm.ELLIPSE)
            {
                _currentImageCaptureGroup.Rect = new System.Drawing.Rectangle((int)p.X, (int)p.Y, (int)s.Width, (int)s.Height);
            }
            else if (c == CaptureAlgorithm.AVERAGE)
            {
                _currentImageCaptureGroup.Rect = new System.Drawing.Rectangle((int)p.X, (int)p.Y, (int)s.Width, (int)s.Height);
            }

            // The group is appended and drawn on the stored canvas, and it stays current, so a
            // Delete right after removes it again.
            _task.ImagetaskData.GroupData.Add(_currentImageCaptureGroup);
            _currentImageCaptureGroup.Draw(_canvas);
        }
    }
}
