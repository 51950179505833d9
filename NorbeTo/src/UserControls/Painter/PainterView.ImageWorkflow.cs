/*
 * Forwards the painter view's image operations (snapshot capture and restore, drag and drop,
 * canvas clicks, deletion, clearing, adding, pasting and dialog import) to the view's image
 * controller through a nested workflow class. Many calls build a fresh context object that bundles
 * the image canvas with callbacks that read or write the view's selected image and source image
 * item, resync hit testing, mark the drawing dirty and report errors through the snackbar. The
 * controller therefore reaches view state through those delegates. Adding images loops back into
 * this class: the contexts hand the controller AddImages and AddImagesWithoutHistory, and the
 * latter creates each image through CreateImage, which selects it. Two small enums sit alongside.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using NorbeTo.Core.Extensions;
using NorbeTo.UserControls.Painter.Application;
using NorbeTo.UserControls.Painter.History.Commands;

namespace NorbeTo.UserControls.Painter;

public partial class PainterView
{
    // ImageShapeMaskResizePreview is the positional record in PainterView.HistoryWorkflow.cs; a second
    // part here re-declared five of its properties over fields the constructor never set.

    private sealed class PainterViewImageWorkflow
    {
        /// <summary>
        /// The owning view; every method reaches the view's private members and controls through
        /// it.
        /// </summary>
        private PainterView _view;

        public PainterViewImageWorkflow(PainterView view)
        {
            _view = view;
        }

        public ImageSnapshot CaptureSnapshot(ImageItem image)
        {
            return _view._imageController.CaptureSnapshot(image, _view.ImageCanvas);
        }

        public void RestoreImage(ImageSnapshot snapshot)
        {
            _view._imageController.RestoreImage(snapshot, CreateWorkflowContext());
        }

        public void RestoreImages(IReadOnlyList<ImageSnapshot> snapshots)
        {
            _view._imageController.RestoreImages(snapshots, CreateWorkflowContext());
        }

        public void HandleDragEnterOrOver(DragEventArgs e)
        {
            _view._imageController.HandleDragEnterOrOver(e);
        }

        public void HandleDrop(DragEventArgs e)
        {
            _view._imageController.HandleDrop(e, CreateWorkflowContext());
        }

        public void HandleImageCanvasLeftButtonDown(MouseButtonEventArgs e)
        {
            _view._imageController.HandleImageCanvasLeftButtonDown(e, CreateCanvasPointerContext());
        }

        public bool DeleteSelectedImage()
        {
            return _view._imageController.DeleteSelectedImage(CreateWorkflowContext());
        }

        public void ClearImages()
        {
            _view._imageController.ClearImages(CreateWorkflowContext());
        }

        public void ClearImagesWithoutHistory()
        {
            _view._imageController.ClearImagesWithoutHistory(CreateWorkflowContext());
        }

        /// <summary>
        /// IsMoveMode is read on each call, so this method is also passed as a callback to let the
        /// controller resync hit testing after it changes the canvas.
        /// </summary>
        public void SyncHitTesting()
        {
            _view._imageController.SyncImageHitTesting(_view.ImageCanvas, _view.IsMoveMode);
        }

        public void RemoveImage(ImageItem image)
        {
            _view._imageController.RemoveImage(image, CreateWorkflowContext());
        }

        public void BringToFront(System.Windows.UIElement element)
        {
            _view._imageController.BringToFront(element, _view.ImageCanvas, _view.AnnotationCanvas);
        }

        public ImageItem CreateImage(System.Windows.Media.ImageSource source, System.Windows.Point position, double? preferredWidth = null)
        {
            // The painter's pixel width and height are passed with the canvas, and SelectNewImage
            // is handed over as the callback that marks the created image as selected.
            return _view._imageController.CreateImage(source, position, _view.PainterPixelWidth, _view.PainterPixelHeight, _view.ImageCanvas, SelectNewImage, preferredWidth);
        }

        /// <summary>
        /// Used as the add-images callback in both the dialog import context and the workflow
        /// context, and sends the images to the controller's AddImagesWithoutUndoHistory with a
        /// full workflow context.
        /// </summary>
        public void AddImages(IReadOnlyCollection<System.Windows.Media.ImageSource> images, System.Windows.Point position)
        {
            _view._imageController.AddImagesWithoutUndoHistory(images, position, CreateWorkflowContext());
        }

        public ImageItem? AddImagesWithoutHistory(
            IReadOnlyCollection<System.Windows.Media.ImageSource> images,
            System.Windows.Point position,
            string debugAction)
        {
            // The third argument is true only when the view has a base image. The creation
            // callback always passes a null preferred width, and the selection callback writes the
            // field directly, without selecting a layer.
            return _view._imageController.AddImages(
                images,
                position,
                _view.BaseImage != null,
                _view.ImageCanvas,
                (source, imagePosition) => CreateImage(source, imagePosition, null),
                SyncHitTesting,
                BringToFront,
                _view.AutoSetBrushSizeByShorterSide,
                _view.SetToolbarTool,
                image => _view._selectedImage = image,
                debugAction);
        }

        public void SelectAddedImageLayer(ImageItem image)
        {
            // A null image, such as a null result from AddImagesWithoutHistory, leaves the layer
            // selection and order unchanged.
            if (image == null)
            {
                return;
            }

            _view.SelectLayerByTarget(image, PainterLayerKind.Image);
            // The layer order is reapplied only after the image's layer has been selected.
            _view.ApplyLayerOrder();
        }

        public void AddImagesFromDialog()
        {
            _view._imageController.AddImagesFromDialog(CreateDialogImportContext());
        }

        public void PasteImages()
        {
            _view._imageController.PasteImages(CreateWorkflowContext());
        }

        private void SelectNewImage(ImageItem image)
        {
            // The flag, the view field and the layer selection are all set, so the new image is
            // selected both on the canvas and in the layer list.
            image.IsSelected = true;
            _view._selectedImage = image;
            _view.SelectLayerByTarget(image, PainterLayerKind.Image);
        }

        private ImageCanvasPointerContext CreateCanvasPointerContext()
        {
            // Tool and IsMoveMode are read when the button press arrives, so the context reflects
            // the mode at that press.
            return new ImageCanvasPointerContext(
                _view.ImageCanvas,
                _view.Ink,
                _view.AnnotationCanvas,
                _view.Tool,
                _view.IsMoveMode,
                _view.TryHandleArrowTextPointerDown,
                image => _view._selectedImage = image);
        }

        private ImageDialogImportContext CreateDialogImportContext()
        {
            return new ImageDialogImportContext(
                _view.ImageCanvas,
                _view._fileImportService.ShowImageOpenDialog,
                AddImages,
                (title, message) => _view._snackbarService.Error(title, message));
        }

        private ImageWorkflowContext CreateWorkflowContext()
        {
            // The lambdas close over _view rather than copying values, so each one reads or writes
            // the view's current state when the controller invokes it, not when the context was
            // built.
            return new ImageWorkflowContext(
                _view.ImageCanvas,
                () => _view._selectedImage,
                image => _view._selectedImage = image,
                image => _view._sourceImageItem = image,
                SyncHitTesting,
                _view.MarkDrawingDirty,
                AddImages,
                AddImagesWithoutHistory,
                _view.CommitImagesReplaced,
                SelectAddedImageLayer,
                () => _view._clipboardImagePasteService.ReadSupportedImages(),
                (title, message) => _view._snackbarService.Error(title, message));
        }
    }

    private enum MarqueSelectionState
    {
        None,
        Active,
        Generating
    }

    private enum ShapeControlKind
    {
        None,
        Anchor,
        InControl,
        OutControl
    }
}
