/*
 * Produces PDF output from a batch request by placing source PDF pages as vector content instead
 * of rasterizing them. Non-PDF inputs are first written to temporary PDFs through PdfWriter. Each
 * page is then copied unchanged, imported with an adjusted /Rotate, or drawn as a form through one
 * affine transform built from crop, resize, flip, rotation and page layout. Convert owns every
 * opened document, cached form and temporary file, and releases them in its finally block; AddPage
 * fills the shared form cache. Each written PDF is reopened to check its page count before it is
 * reported as an artifact.
 */
using ImageMagick;
using PixBatch.Contracts;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
namespace PixBatch.Worker;
internal static class PdfPreserver
{
 /// <summary>
 /// Limits the total pages collected across all inputs, checked cumulatively as each document is
 /// opened.
 /// </summary>
 const int MaxVectorPages=10_000;
 public static bool IsPdf(string path)=>Path.GetExtension(path).Equals(".pdf",StringComparison.OrdinalIgnoreCase);
 public static async Task<WorkerResponse> Convert(WorkerRequest request,Func<string,Task<MagickImageCollection>> readImages)
 {
  // Vector placement can only express quarter turns, so a rotation such as 45 is rejected here
  // before any file is opened.
  var effects=request.Effects;GeometryResolver.Order(effects);FilterState.Resolve(effects);if(effects.Rotation%90!=0) throw new ArgumentException("Rotation must be a multiple of 90 degrees.");
  // Under the Pixillion13_02 profile with only PDF inputs, brightness and saturation are
  // range-checked and then zeroed in vectorEffects, so they pass the vector check below without
  // being applied to the pages.
  var nativePdf=effects.Behavior==BehaviorProfile.Pixillion13_02&&request.Inputs.All(IsPdf);if(nativePdf&&(!double.IsFinite(effects.Brightness)||effects.Brightness<-100||effects.Brightness>100||!double.IsFinite(effects.Saturation)||effects.Saturation<-100||effects.Saturation>100)) throw new ArgumentException("Native brightness and saturation must be between -100 and 100.");var vectorEffects=!nativePdf?effects:effects with{Brightness=0,Saturation=0};
  // Clearing every geometry field leaves only non-geometric effects; if any of them remains set,
  // vector mode cannot express the request.
  if(!(vectorEffects with{Rotation=0,FlipHorizontal=false,FlipVertical=false,Crop=null,CropSquare=false,CropX=0,CropY=0,CropWidth=0,CropHeight=0,Resize=ResizeMode.None,Percentage=100,Width=0,Height=0,LongSide=0,NearestNeighbor=false,OutputDpi=0}).IsEmpty)throw new NotSupportedException("PDF vector mode supports page layout, crop, resize, rotation and flip. Enable Render PDF pages as images for pixel effects and watermarks.");
  if(effects.Resize==ResizeMode.SuperResolution)throw new NotSupportedException("Super resolution requires PDF image-page mode.");
  var output=new List<PdfDocument>();
  var forms=new Dictionary<string,XPdfForm>();
  var temporaryFiles=new List<string>();
  var pages=new List<(PdfPage Page,string VectorizablePath,int Index)>();
  try
  {
   foreach(var input in request.Inputs)
   {
    var effectivePath=input;
    // A raster input becomes a temporary PDF in the stage directory, queued for deletion; page
    // layout and PDF/A are stripped from that intermediate encoding because AddPage applies the
    // layout when it places the pages.
    if(!IsPdf(input)){using var images=await readImages(input);var converted=Path.Combine(request.StageDirectory,"pdf-import-"+Guid.NewGuid().ToString("N")+".pdf");temporaryFiles.Add(converted);PdfWriter.Write(converted,images,request.Encoding.PdfLayout!=null?request.Encoding with{PdfLayout=null,PdfA4=false}:request.Encoding,effects.Behavior==BehaviorProfile.Pixillion13_02);effectivePath=converted;}
    await WindowsCodecs.EnsureUnprotectedPdf(effectivePath);
    // The document is added to output before the checks below, so a rejected file is still
    // disposed in the finally block.
    var document=PdfReader.Open(effectivePath,PdfDocumentOpenMode.Import);output.Add(document);
    if(document.SecuritySettings.IsEncrypted)throw new NotSupportedException("Encrypted PDFs must be unlocked with an authorized tool before editing.");
    if(document.PageCount==0)throw new IOException("PDF has no pages.");
    if(document.PageCount+pages.Count>MaxVectorPages)throw new IOException($"Vector PDF page budget is {MaxVectorPages} pages.");
    // Indexes are 1-based because AddPage assigns them to XPdfForm.PageNumber.
    for(var page=0;page<document.PageCount;page++)pages.Add((document.Pages[page],effectivePath,page+1));
   }
   // First keeps only the first page of the first input; Split writes one document per page.
   var firstFrameOnly=request.Encoding.Frames==FrameMode.First;var separateFrames=request.Encoding.Frames==FrameMode.Split;var outputPageCount=firstFrameOnly?1:pages.Count;var artifacts=new List<StagedArtifact>();
   // Byte copying also requires metadata preservation, since rewriting the file could drop or
   // change metadata.
   var noPdfEffects=(vectorEffects with{OutputDpi=0}).IsEmpty&&request.Encoding.PdfLayout==null&&request.Encoding.PreserveMetadata;
   // A single PDF with nothing to change is copied byte for byte; File.Copy is told not to
   // overwrite, so an existing output.pdf in the stage directory makes it throw.
   if(request.Inputs.Length==1&&IsPdf(request.Inputs[0])&&!separateFrames&&!firstFrameOnly&&noPdfEffects)
   {var destination=Path.Combine(request.StageDirectory,"output.pdf");File.Copy(request.Inputs[0],destination,false);Validate(destination,outputPageCount);artifacts.Add(Artifact(destination,pages[0].Page,outputPageCount,""));}
   else if(separateFrames)
   {for(var index=0;index<outputPageCount;index++){using var target=new PdfDocument();AddPage(target,pages[index],effects,request.Encoding,forms);var destination=Path.Combine(request.StageDirectory,$"output-{index+1:D4}.pdf");target.Save(destination);Validate(destination,1);artifacts.Add(Artifact(destination,target.Pages[0],1,outputPageCount>1?$"-page{index+1}":""));}}
   else{using var target=new PdfDocument();for(var index=0;index<outputPageCount;index++)AddPage(target,pages[index],effects,request.Encoding,forms);var destination=Path.Combine(request.StageDirectory,"output.pdf");target.Save(destination);Validate(destination,outputPageCount);artifacts.Add(Artifact(destination,target.Pages[0],outputPageCount,""));}
   return new WorkerResponse{Id=request.Id,Success=true,Artifacts=artifacts};
  }
  finally
  {
   // Runs on success and on failure, so forms, documents and temporary imports never outlive the
   // call.
   foreach(var form in forms.Values)form.Dispose();
   foreach(var document in output) document.Dispose();
   foreach(var temporary in temporaryFiles)if(File.Exists(temporary))File.Delete(temporary);
  }
 }
 /// <summary>
 /// Affine map x' = A·x + C·y + E, y' = B·x + D·y + F, the same element order XMatrix takes, so it
 /// is passed through field for field when drawing.
 /// </summary>
 readonly record struct Matrix(double A,double B,double C,double D,double E,double F)
 {
  /// <summary>
  /// The result applies this matrix first and next second; translating by (-10,0) and then scaling
  /// by 2 gives E = 2·(-10) = -20.
  /// </summary>
  public Matrix Then(Matrix next)=>new(next.A*A+next.C*B,next.B*A+next.D*B,next.A*C+next.C*D,next.B*C+next.D*D,next.A*E+next.C*F+next.E,next.B*E+next.D*F+next.F);
  /// <summary>
  /// Maps an output point back to the input by solving the 2×2 system with Cramer's rule, after
  /// removing the translation.
  /// </summary>
  public (double X,double Y) Inverse(double x,double y){var determinant=A*D-B*C;return((D*(x-E)-C*(y-F))/determinant,(-B*(x-E)+A*(y-F))/determinant);}
 }
 /// <summary>
 /// Holds the final size, the transform from source to output coordinates, and a clip rectangle
 /// expressed in source coordinates.
 /// </summary>
 readonly record struct VectorGeometry(double Width,double Height,Matrix Transform,XRect SourceClip)
 {
  /// <summary>
  /// Walks the effects in GeometryResolver order; each step appends to transform and updates width
  /// and height, so later steps see the already changed size.
  /// </summary>
  public static VectorGeometry Resolve(EffectSettings effects,double width,double height)
  {
   var transform=new Matrix(1,0,0,1,0,0);var sourceClip=new XRect(0,0,width,height);
   foreach(var kind in GeometryResolver.Order(effects))
   {
    // Phase 0 applies a structured Crop and then stops, or else a square crop; phase 1 applies the
    // numeric CropX/CropY rectangle, so a square and a numeric crop can both apply, square first.
    if(kind==EffectKind.Crop)
     for(var phase=0;phase<2;phase++)
     {
      PixelRectangle? crop=null;
      // The structured crop is resolved at 72 DPI, matching PDF point units.
      if(effects.Crop?.Enabled==true){if(phase==1)break;crop=GeometryResolver.Crop(effects.Crop,GeometryResolver.Round(width),GeometryResolver.Round(height),72);}
      else if(phase==0&&effects.CropSquare){var size=(int)Math.Min(width,height);crop=new(0,0,size,size);}
      else if(phase==1&&effects.CropWidth>0&&effects.CropHeight>0)crop=new(effects.CropX,effects.CropY,Math.Min(effects.CropWidth,(int)width-effects.CropX),Math.Min(effects.CropHeight,(int)height-effects.CropY));
      if(crop is{} value)
      {
       // The crop is given in current output coordinates and must lie inside the current size; a
       // 600×800 page with a square crop yields (0,0,600,600).
       if(value.X<0||value.Y<0||value.Width<=0||value.Height<=0||value.X+value.Width>width||value.Y+value.Height>height)throw new ArgumentException("PDF crop is outside the page.");
       // After a flip or rotation the crop corners need not land on matching source corners, so
       // all four are mapped back and their bounding box narrows sourceClip.
       var points=new[]{transform.Inverse(value.X,value.Y),transform.Inverse(value.X+value.Width,value.Y),transform.Inverse(value.X,value.Y+value.Height),transform.Inverse(value.X+value.Width,value.Y+value.Height)};
       var minX=points.Min(p=>p.X);var minY=points.Min(p=>p.Y);var maxX=points.Max(p=>p.X);var maxY=points.Max(p=>p.Y);
       sourceClip.Intersect(new XRect(minX,minY,maxX-minX,maxY-minY));
       // Moves the crop origin to (0,0) so later steps work in the cropped frame.
       transform=transform.Then(new Matrix(1,0,0,1,-value.X,-value.Y));width=value.Width;height=value.Height;
      }
     }
    if(kind==EffectKind.Resize&&effects.Resize!=ResizeMode.None)
    {
     var (targetWidth,targetHeight)=GeometryResolver.Resize(effects,GeometryResolver.Round(width),GeometryResolver.Round(height));
     // Scale factors are target over current size; resizing a 612-point width to 306 gives 0.5.
     transform=transform.Then(new Matrix(targetWidth/width,0,0,targetHeight/height,0,0));width=targetWidth;height=targetHeight;
    }
    if(kind==EffectKind.Flip)
    {
     // The mirror sends x to width−x, keeping the content inside 0..width.
     if(effects.FlipHorizontal)transform=transform.Then(new Matrix(-1,0,0,1,width,0));
     if(effects.FlipVertical)transform=transform.Then(new Matrix(1,0,0,-1,0,height));
    }
    if(kind==EffectKind.Rotation)
    {
     // Normalizes negative angles, so -90 becomes 270.
     var rotation=((effects.Rotation%360)+360)%360;
     // In y-down coordinates (x,y) maps to (height−y, x), a clockwise quarter turn, after which
     // the dimensions swap.
     if(rotation==90){transform=transform.Then(new Matrix(0,1,-1,0,height,0));(width,height)=(height,width);}
     if(rotation==180){transform=transform.Then(new Matrix(-1,0,0,-1,width,height));}
     if(rotation==270){transform=transform.Then(new Matrix(0,-1,1,0,0,width));(width,height)=(height,width);}
    }
   }
   return new(width,height,transform,sourceClip);
  }
 }
 /// <summary>
 /// Appends one output page for a source page, either by importing it directly or by drawing it
 /// through the composed transform.
 /// </summary>
 static void AddPage(PdfDocument output,(PdfPage Page,string VectorizablePath,int Index)source,EffectSettings effects,EncodeSettings encoding,Dictionary<string,XPdfForm> forms)
 {
  // With no crop, resize, flip or layout, the page is imported as is and only its /Rotate is
  // adjusted, normalized to 0..359.
  if(effects.Crop?.Enabled!=true&&!effects.CropSquare&&effects.CropWidth<=0&&effects.Resize==ResizeMode.None&&!effects.FlipHorizontal&&!effects.FlipVertical&&encoding.PdfLayout==null)
  {var page=output.AddPage(source.Page);page.Rotate=((page.Rotate+effects.Rotation)%360+360)%360;return;}
  // One form per source file serves all of that file's pages.
  if(!forms.TryGetValue(source.VectorizablePath,out var form))
  {form=XPdfForm.FromFile(source.VectorizablePath);forms.Add(source.VectorizablePath,form);}
  // The cached form is shared, so its page is selected right before this page is drawn.
  form.PageNumber=source.Index;
  var mediaWidth=form.PointWidth;var mediaHeight=form.PointHeight;
  var mediaBox=source.Page.MediaBox;
  var visibleBox=source.Page.EffectiveCropBoxReadOnly;
  var pageRotation=((source.Page.Rotate%360)+360)%360;
  if(pageRotation%90!=0)throw new NotSupportedException("PDF source rotation must be a multiple of 90 degrees.");
  // PDF y grows upward, so the visible box's offset from the media top is measured from Y2, giving
  // a y-down offset.
  var visibleLeft=visibleBox.X1-mediaBox.X1;
  var visibleBottom=mediaBox.Y2-visibleBox.Y2;
  var rotatedSourceWidth=visibleBox.Width;
  var rotatedSourceHeight=visibleBox.Height;
  // Remaps that offset into the page's displayed orientation for each quarter-turn /Rotate value.
  var (visibleX,visibleY)=pageRotation switch
  {
   90=>(mediaHeight-visibleBottom-rotatedSourceHeight,visibleLeft),
   180=>(mediaWidth-visibleLeft-rotatedSourceWidth,mediaHeight-visibleBottom-rotatedSourceHeight),
   270=>(visibleBottom,mediaWidth-visibleLeft-rotatedSourceWidth),
   _=>(visibleLeft,visibleBottom)
  };
  // Crop box size swapped for 90 and 270, giving the displayed width and height.
  var sourceWidth=pageRotation%180==0?rotatedSourceWidth:rotatedSourceHeight;
  var sourceHeight=pageRotation%180==0?rotatedSourceHeight:rotatedSourceWidth;
  var visualSourceHeight=pageRotation%180==0?mediaHeight:mediaWidth;
  // Geometry is resolved with 72 as the source DPI, since PDF units are points.
  var geometry=VectorGeometry.Resolve(PixillionCliResizeGeometry.WithSourceDpi(effects,72),sourceWidth,sourceHeight);
  var layout=encoding.PdfLayout??new PdfLayoutSettings{Paper=PdfPaper.Original};
  var placement=PdfPlacement.Resolve(geometry.Width,geometry.Height,layout);
  // Moves the visible area to the origin, applies the effect geometry, then the placement turn and
  // scale below.
  var transform=new Matrix(1,0,0,1,-visibleX,-visibleY).Then(geometry.Transform);
  var placedWidth=geometry.Width;var placedHeight=geometry.Height;
  switch(placement.ClockwiseRotation)
  {
   case 90:transform=transform.Then(new Matrix(0,1,-1,0,placedHeight,0));(placedWidth,placedHeight)=(placedHeight,placedWidth);break;
   case 180:transform=transform.Then(new Matrix(-1,0,0,-1,placedWidth,placedHeight));break;
   case 270:transform=transform.Then(new Matrix(0,-1,1,0,0,placedWidth));(placedWidth,placedHeight)=(placedHeight,placedWidth);break;
  }
  // Scales to the placed size and offsets to the placement position on the output page.
  transform=transform.Then(new Matrix(placement.Width/placedWidth,0,0,placement.Height/placedHeight,placement.X,placement.Y));
  var targetPage=output.AddPage();
  targetPage.Width=XUnit.FromPoint(placement.PageWidth);targetPage.Height=XUnit.FromPoint(placement.PageHeight);
  using var graphics=XGraphics.FromPdfPage(targetPage);
  // The margin clip is set before the transform, so it is in output page points.
  graphics.IntersectClip(new XRect(layout.MarginPoints,layout.MarginPoints,placement.PageWidth-2*layout.MarginPoints,placement.PageHeight-2*layout.MarginPoints));
  graphics.MultiplyTransform(new XMatrix(transform.A,transform.B,transform.C,transform.D,transform.E,transform.F));
  // Set after the transform, this clip is in form coordinates; sourceClip is relative to the
  // visible area, so the visible offset is added back.
  graphics.IntersectClip(new XRect(geometry.SourceClip.X+visibleX,geometry.SourceClip.Y+visibleY,geometry.SourceClip.Width,geometry.SourceClip.Height));
  // Corrects for a media box whose origin is not (0,0); at rotation 0 both terms are zero and
  // visualSourceHeight equals mediaHeight, so the form is drawn at (0,0).
  var (translateX,translateY)=pageRotation switch
  {
   90=>(mediaBox.X1-mediaBox.Y1,mediaBox.X1+mediaBox.Y1),
   180=>(2*mediaBox.X1,2*mediaBox.Y1),
   270=>(mediaBox.X1+mediaBox.Y1,mediaBox.Y1-mediaBox.X1),
   _=>(0,0)
  };
  graphics.DrawImage(form,translateX,visualSourceHeight-mediaHeight-translateY,mediaWidth,mediaHeight);
 }
 /// <summary>
 /// Reports the page size from the crop box, rounded to whole points.
 /// </summary>
 static StagedArtifact Artifact(string path,PdfPage page,int frames,string suffix)
 {
  var box=page.EffectiveCropBoxReadOnly;var width=box.Width;var height=box.Height;
  // Quarter-turn pages display with width and height swapped.
  if(page.Rotate%180!=0)(width,height)=(height,width);
  return new(path,suffix,"pdf",(int)Math.Round(width),(int)Math.Round(height),frames,false);
 }
 /// <summary>
 /// Reopens a saved file and fails if its page count differs from the expected count.
 /// </summary>
 static void Validate(string path,int expected)
 {
  using var document=PdfReader.Open(path,PdfDocumentOpenMode.Import);
  if(document.PageCount!=expected)throw new IOException("PDF output page count mismatch.");
 }
}
