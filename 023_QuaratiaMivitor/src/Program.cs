/*
 * Builds or opens design documents through the Quaratia document model from the command line. Main
 * picks one of three actions from the first argument: open an existing file and act on the first
 * object of its "Home" page, build a page from JSON text, or build a sample page of assorted
 * objects. Both builders follow the same order: create a blank page document, take the "Home"
 * package id, fill a new Page's diagram, save that page, save the document package, then write the
 * whole file into the user's Personal folder.
 */
using Quaratia.DocumentModel;
using Quaratia.DocumentModel.Objects;
using Quaratia.DocumentModel.Objects.Annotations;
using Quaratia.DocumentModel.Objects.Annotations.AnnotationReply;
using Quaratia.DocumentModel.Objects.Automation;
using Quaratia.DocumentModel.Saving;
using Quaratia.Linq;
using Quaratia.Platform;
using Quaratia.Platform.Drawing;
using Quaratia.Platform.ObjectPersistanceContext;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace Quaratia.Mivitor
{
    class Program
    {
        /// <summary>
        /// args[0] is read with no length check, so an empty argument list throws
        /// IndexOutOfRangeException, and "load" and "fromjson" also read args[1]. Any other first
        /// argument matches no case, and the program ends without doing anything.
        /// </summary>
        static void Main(string[] args)
        {
            switch (args[0])
            {
                case "load": LoadFile(args[1]); break;
                case "fromjson": GenerateFileFromIntermediateFormat(args[1]); break;
                case "sample": GenerateFile(); break;
            }
        }

        static void LoadFile(string fileName)
        {
            DocumentFile docFile = new DocumentFile();
            string error;
            // Load reports problems through the error string, and the code goes on to read
            // docFile.Document whatever that string holds.
            docFile.Load(fileName, out error);
            // First throws InvalidOperationException when no package is named "Home"; if several
            // are, the first one listed is used.
            var packageInfo = docFile.Document.GetAllPackageInfos().Where(x => x.PackageName == "Home").First();
            // The loaded package is cast to Page, so a "Home" package of another type throws
            // InvalidCastException; the using block disposes it when done.
            Page packageObject = (Page)docFile.LoadPackage(packageInfo.PackageId, packageInfo.PackageTypeName);
            using (packageObject)
            {
                // The diagram must hold at least one object and the first must be a VectorShape,
                // or the index or the cast throws.
                VectorShape vs = (VectorShape)packageObject.Diagram.DiagramObjects[0];
                vs.MultipleControlPoints(0);
            }
        }

        static void GenerateFileFromIntermediateFormat(string path)
        {
            string text = File.ReadAllText(path);
            DocumentFile docFile = new DocumentFile();
            docFile.ReleaseFileLock();
            DesignDocument.CreateBlankDesignDocument(docFile, DesignDocumentType.Page);
            string fileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "testfromjson.rp");
            docFile.Document.Name = "testfromjson";
            // The blank document created above is expected to hold a package named "Home"; its id
            // is given to the new Page before anything is saved.
            var packageInfo = docFile.Document.GetAllPackageInfos().First(x => x.PackageName == "Home");
            PackageCache cache = new PackageCache(10);
            using (Page page = new Page(docFile.Document, cache))
            {
                page.SetPackageId(packageInfo.PackageId);
                // Objects parsed from the JSON text are added straight into the page's diagram.
                Converter.AddObjectsFromJson(text, page.Diagram);
                // The page is saved while still open, inside the using block, before it is
                // disposed.
                docFile.SavePackage(page);
            }
            // The document package is saved after the page, and only then is everything written
            // out with SaveTo.
            docFile.SavePackage(docFile.Document);
            docFile.SaveTo(fileName);
        }

        static void GenerateFile()
        {
            DocumentFile docFile = new DocumentFile();
            docFile.ReleaseFileLock();
            DesignDocument.CreateBlankDesignDocument(docFile, DesignDocumentType.Page);
            string fileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "test.rp");
            docFile.Document.Name = "test";
            var packageInfo = docFile.Document.GetAllPackageInfos().Where(x => x.PackageName == "Home").First();
            PackageCache cache = new PackageCache(10);
            using (Page packageObject = new Page(docFile.Document, cache))
            {
                packageObject.SetPackageId(packageInfo.PackageId);

                // if your shape is a custom vector shape, use the VectorShape method, if it's a preloaded shape, use the VectorShape method and give it the shape type
                // use custom vector shape instead when we need to recreate arbitrary extracted shapes
                VectorShape vs = new VectorShape(packageObject, Shape.Rectangle, "test text");
                vs.SetRect(new Rect(100, 100, 300, 50), true);
                packageObject.Diagram.DiagramObjects.Add(vs);

                // adds a round rectangle with fill
                VectorShape rrect = new VectorShape(packageObject, Shape.Rectangle, "");
                // CornerRadius 20 rounds the corners of this 400 by 400 rectangle.
                rrect.CornerRadius = 20;
                rrect.SetRect(new Rect(100, 400, 400, 400), true);
                // Stops at positions 0 and 1 span the whole fill, from gray (100,100,100) to
                // lighter gray (200,200,200); FillAngle 45 tilts the gradient diagonally.
                LinearGradientFill fill = new LinearGradientFill(new GradientStop(0, AxColor.FromArgb(100, 100, 100)), new GradientStop(1, AxColor.FromArgb(200, 200, 200)));
                fill.FillAngle = 45;
                rrect.Fill = fill;
                packageObject.Diagram.DiagramObjects.Add(rrect);

                // adds a custom vector shape, which can be either a closed shape or a line
                VectorShape custom = new VectorShape(packageObject, (Shape)300, "");
                // One inner list per path; this single path has the points (0.5,0), (1,1) and
                // (0,1), a triangle within a unit square, and SetRect then gives the shape a 300
                // by 300 rect.
                custom.SetControlPoints(new List<List<AxBezierPoint>>
                    {
                        new List<AxBezierPoint>
                        {
                            new AxBezierPoint(new Point(0.5, 0), true),
                            new AxBezierPoint(new Point(1, 1), true),
                            new AxBezierPoint(new Point(0, 1), true)
                         }
                    });
                custom.SetRect(new Rect(100, 450, 300, 300), true);
                packageObject.Diagram.DiagramObjects.Add(custom);

                // adds text that looks like normal text from other elements
                VectorShape textShape = new VectorShape(packageObject, Shape.Rectangle, "");
                // The transparent fill keeps only the text in view, and AutoFitHeight lets the
                // height follow the text.
                textShape.Fill = new SolidFill(AxColor.Transparent);
                textShape.BorderWidth = -1;
                textShape.AutoFitHeight = true;
                AxRun r1 = new AxRun("first ");
                // Weight 700 is the usual bold weight, so "first " shows bold and "second "
                // italic; each AxParagraph joins its three runs into one paragraph.
                r1.Weight = 700;
                AxRun r2 = new AxRun("second ");
                r2.Style = AxFontStyle.Italic;
                textShape.AttributedString = new AxAttributedString(
                    new AxParagraph(new AxRun("This is the ", null), r1, new AxRun("paragraph.", null)),
                    new AxParagraph(new AxRun("This is the ", null), r2, new AxRun("paragraph.", null))
                    );
                textShape.SetRect(new Rect(300, 450, 300, 300), true);
                packageObject.Diagram.DiagramObjects.Add(textShape);

                // adds image
                ImageBox imageBox2 = new ImageBox(packageObject);
                // The image bytes come from GetSampleImage, so building the sample needs network
                // access at run time.
                imageBox2.Image = new HashedImageRef(GetSampleImage(), ".png", null, true);
                imageBox2.SetRect(new Rect(400, 100, 300, 300), true);
                imageBox2.FitToImage = true;
                packageObject.Diagram.DiagramObjects.Add(imageBox2);

                // The child shape is created with panel state 0 as its owner and added to that
                // state's diagram, not the page's, so it sits inside the panel.
                DynamicPanel panel = new DynamicPanel(packageObject);
                panel.SetRect(new Rect(100, 500, 500, 500), true);
                PanelState state = panel.GetPanelStateAtIndex(0);
                VectorShape panelContents = new VectorShape(state, Shape.Rectangle, "panel state");
                panelContents.SetRect(new Rect(50, 50, 200, 200), true);
                state.Diagram.DiagramObjects.Add(panelContents);
                packageObject.Diagram.DiagramObjects.Add(panel);

                // multilayers divide diagram objects
                VectorShape layer1Shape = new VectorShape(packageObject, Shape.Rectangle, "layer rect 1");
                layer1Shape.SetRect(new Rect(50, 850, 200, 200), true);
                VectorShape layer2Shape = new VectorShape(packageObject, Shape.Rectangle, "layer rect 2");
                layer2Shape.SetRect(new Rect(250, 850, 200, 200), true);
                // The two shapes are first added to the page diagram, then grouped by the layer,
                // and the layer itself is added as a diagram object as well.
                packageObject.Diagram.DiagramObjects.AddRange(new List<VectorShape>
                {
                    layer1Shape, layer2Shape
                });
                Layer layer = new Layer(packageObject);
                layer.Add(new List<VectorShape>
                {
                    layer1Shape, layer2Shape
                });
                packageObject.Diagram.DiagramObjects.Add(layer);

                // Same save order as the JSON builder: the page inside the using block, then the
                // document package, then the file.
                docFile.SavePackage(packageObject);
            }

            docFile.SavePackage(docFile.Document);
            docFile.SaveTo(fileName);
        }

        static MemoryStream GetSampleImage()
        {
            // DownloadData reads the whole response into a byte array that the MemoryStream wraps;
            // the WebClient is disposed on return while the stream stays usable, and a failed
            // download throws WebException up to Main.
            using (WebClient client = new WebClient())
            {
                return new MemoryStream(client.DownloadData("https://assets.example/images/sample/u3.png"));
            }
        }
    }
}
