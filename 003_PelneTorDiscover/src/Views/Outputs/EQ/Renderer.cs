/*
 * Draws an equalizer response graph on a WPF canvas and turns mouse and arrow-key input on that
 * canvas into changes to band frequency, gain and bandwidth. Canvas resizes, selection changes,
 * mouse release and relevant property changes on the EQ view model and its bands only set a flag.
 * A loop waits DrawDelay between checks and redraws the whole canvas when the flag is set. Each
 * redraw recomputes the pixel scale fields and the marker and handle positions that the input
 * handlers later hit-test and convert back from, so input handling always works against the most
 * recent frame. Per-band curves come from static magnitude formulas evaluated at 256 log-spaced
 * frequencies and summed on top of the overall gain.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using PelneTor.Discover.ViewModels.Outputs.EQ;
using DynamicData.Binding;
using Evvofen.ObvoRa.Devices.Configuration;
using Evvofen.GUI;
using ReactiveUI;

namespace PelneTor.Discover.Views.Outputs.EQ;

/// <summary>
/// Owns the subscriptions to canvas, EQ and band events; Dispose removes them and also ends the
/// draw loop at its next check of _disposed.
/// </summary>
public sealed class Renderer : IDisposable {
	/// <summary>
	/// Handlers are hooked before the loop starts, but the loop draws nothing until something calls
	/// RequestDraw, for example a SizeChanged when the canvas is laid out.
	/// </summary>
	public Renderer(Canvas canvas, EQViewModel eq) {
		Canvas = canvas;
		EQ = eq;
		_brushBackground = Evvofen.GUI.Brushes.PrimaryBlackBrush;
		_brushGrid = System.Windows.Media.Brushes.DimGray;
		_brushMagnitude = Evvofen.GUI.Brushes.PrimaryBrightBrush;
		_brushText = Evvofen.GUI.Brushes.PrimaryWhiteBrush;
		RegisterEvents();
		// Started on the UI thread: each wait resumes there, so the drawing touches the canvas from it.
		_ = DrawLoopAsync();
	}
	/// <summary>
	/// Gain axis in 1 dB steps. Its first and last entries set the plotted range (24 dB over the
	/// plot height) and the clamp on the per-band curves. The multiples of 6 get text labels.
	/// </summary>
	public int[] DbScale { get; } = [
		-12,
		-11,
		-10,
		-9,
		-8,
		-7,
		-6,
		-5,
		-4,
		-3,
		-2,
		-1,
		0,
		1,
		2,
		3,
		4,
		5,
		6,
		7,
		8,
		9,
		10,
		11,
		12
	];

	/// <summary>
	/// Pixel space kept free around the plot; the left margin holds the dB labels and the bottom
	/// margin the frequency labels.
	/// </summary>
	private const int ScaleMarginLeft = 30;
	private const int ScaleMarginRight = 30;
	private const int ScaleMarginTop = 5;
	private const int ScaleMarginBottom = 15;

	/// <summary>
	/// Values of _dragMode. A left press sets them, MouseMove acts on them, and release or leaving
	/// the canvas resets them to none.
	/// </summary>
	private const int DragModeNone = 0;
	private const int DragModeCenter = 1;
	private const int DragModeBandwidth = 2;
	/// <summary>
	/// Diameter in pixels of each band marker. A press hits a marker within half of it (integer 10
	/// px) and a bandwidth handle within this value minus 4 (16 px).
	/// </summary>
	private const int SelectionCircleWidth = 20;
	/// <summary>
	/// Half the length of each vertical bandwidth handle, which runs from 15 px above to 15 px
	/// below the handle point.
	/// </summary>
	private const int BandwidthSelectorHeight = 15;

	private readonly Brush _brushBackground;
	private readonly Brush _brushGrid;
	private readonly Brush _brushMagnitude;
	private readonly Brush _brushText;

	/// <summary>
	/// Y pixel of 0 dB, the vertical middle of the plot. DrawEQ writes it and the dB/Y conversions
	/// read it.
	/// </summary>
	private double _centerPx;

	/// <summary>
	/// Pixels per frequency decade and per dB, recomputed on every draw from the canvas size.
	/// </summary>
	private double _decadeWidth;
	private double _decibelHeight;
	private int _dragMode;

	/// <summary>
	/// log10 of the frequency at the left plot edge, which is 20 Hz.
	/// </summary>
	private double _leftScaleDecade;
	/// <summary>
	/// Band frequency and gain captured when a marker drag starts. MouseMove keeps each unchanged
	/// until the pointer moves far enough from it, so a click without a drag doesn't nudge the
	/// band.
	/// </summary>
	private double _origCenter;
	private double _origGain;

	/// <summary>
	/// Only sets a flag. The loop picks it up after its next DrawDelay wait, so several requests in
	/// one interval cause a single redraw.
	/// </summary>
	public void RequestDraw() {
		_drawRequested = true;
	}

	/// <summary>
	/// The interval at which the draw request should be updated.
	/// </summary>
	public TimeSpan DrawDelay { get; set; } = TimeSpan.FromMilliseconds(100);

	public Canvas Canvas { get; }

	/// <summary>
	/// The currently selected band.
	/// </summary>
	internal EQBandViewModel? SelBand {
		get => _selBand;
		set {
			// Redraws only on an actual change, since the selected marker is drawn opaque and the
			// bandwidth handles belong to it.
			if (_selBand != value) {
				_selBand = value;
				RequestDraw();
			}
		}
	}

	public EQViewModel EQ { get; }

	private bool _drawRequested;
	private bool _disposed;
	private EQBandViewModel? _selBand;
	/// <summary>
	/// Unhooks all handlers and sets _disposed, which stops the draw loop the next time it checks
	/// the flag.
	/// </summary>
	public void Dispose() {
		Dispose(disposing: true);
	}
	/// <summary>
	/// A second call returns at the _disposed check, so the handlers are removed only once.
	/// </summary>
	private void Dispose(bool disposing) {
		if (disposing) {
			GC.SuppressFinalize(this);
		}

		if (_disposed) {
			return;
		}

		UnregisterEvents();

		_disposed = true;
	}

	~Renderer() {
		Dispose(disposing: false);
	}

	/// <summary>
	/// Maps frequency to X on a log scale. 20 Hz sits at the left margin and each decade adds
	/// _decadeWidth. Results left of the margin are clamped to it. Example: a 600 px plot width
	/// gives 200 px per decade, so 200 Hz lands at 30 + 1 × 200 = 230.
	/// </summary>
	private double GetFrequencyX(double freq) {
		return Math.Max(
			ScaleMarginLeft,
			ScaleMarginLeft +
			(Math.Log10(freq) - _leftScaleDecade) * _decadeWidth
		);
	}

	/// <summary>
	/// Y grows downward, so positive dB moves up from _centerPx. Example: a 480 px plot height
	/// gives 20 px per dB, so +6 dB lies 120 px above the center.
	/// </summary>
	private double GetDbY(double db) {
		return _centerPx - db * _decibelHeight;
	}

	/// <summary>
	/// Rebuilds every element on the canvas and stores the scale factors and marker positions that
	/// the conversion and input methods use afterwards. Any exception stops the frame partway and
	/// is reported as one message; the loop keeps running.
	/// </summary>
	private void DrawEQ() {
		try {
			// Removes the previous frame, since every shape and label is added again below.
			Canvas.Children.Clear();

			Canvas.Background = _brushBackground;

			var cw = Canvas.ActualWidth;
			var ch = Canvas.ActualHeight;

			//Draw borders
			var borderSegments = new PathSegmentCollection
			{
				new LineSegment {
					Point = new Point(
						ScaleMarginLeft,
						ch - ScaleMarginBottom
					)
				},
				new LineSegment {
					Point = new Point(
						cw - ScaleMarginRight,
						ch - ScaleMarginBottom
					)
				},
				new LineSegment {
					Point = new Point(
						cw - ScaleMarginRight,
						ScaleMarginTop
					)
				},
				new LineSegment {
					Point = new Point(
						ScaleMarginLeft,
						ScaleMarginTop
					)
				}
			};

			var borderFigure = new PathFigure {
				StartPoint = new Point(
					ScaleMarginLeft,
					ScaleMarginTop
				),
				Segments = borderSegments
			};

			var borderFigures = new PathFigureCollection {
				borderFigure
			};

			var borderPathGeometry = new PathGeometry {
				Figures = borderFigures
			};

			var borderPath = new Path {
				Stroke = _brushGrid,
				StrokeThickness = 3,
				Data = borderPathGeometry
			};

			// The axis starts at 20 Hz and spans three decades, so the right margin falls at 20
			// kHz.
			_leftScaleDecade = Math.Log10(20); // 20hz
			_decadeWidth =
				(cw - ScaleMarginLeft - ScaleMarginRight) /
				3;

			// Vertical grid lines at each 10 Hz step up to 100 Hz, each 100 Hz step up to 1 kHz,
			// and so on, which spaces them logarithmically.
			var freqScale = new double[] {
				20, 30, 40, 50, 60, 70, 80, 90,
				100, 200, 300, 400, 500, 600, 700, 800, 900,
				1000, 2000, 3000, 4000, 5000, 6000, 7000, 8000, 9000,
				10000, 20000
			};

			var freqScalesX = new double[freqScale.Length];

			for (var i = 0; i < freqScale.Length; i++) {
				freqScalesX[i] = GetFrequencyX(
					freqScale[i]
				);
			}

			var gridLines = new PathFigureCollection();
			foreach (var scaleX in freqScalesX) {
				var gridSegments = new PathSegmentCollection
				{
					new LineSegment {
						Point = new Point(
							scaleX,
							ScaleMarginTop
						)
					},
					new LineSegment {
						Point = new Point(
							scaleX,
							ch - ScaleMarginBottom
						)
					}
				};

				var gridLine = new PathFigure {
					StartPoint = new Point(scaleX, ScaleMarginTop),
					Segments = gridSegments
				};

				gridLines.Add(gridLine);
			}

			// Scale
			_decibelHeight = (ch - ScaleMarginTop - ScaleMarginBottom) / (DbScale.Last() - DbScale[0]);
			// 0 dB sits at the middle of the plot, which matches the axis because DbScale runs
			// symmetrically from -12 to +12.
			_centerPx = (ch - ScaleMarginTop - ScaleMarginBottom) / 2 + ScaleMarginTop;
			var dbScaleYs = new double[DbScale.Length];

			for (var i = 0; i < DbScale.Length; i++) {
				dbScaleYs[i] = GetDbY(
					DbScale[i]
				);
			}

			foreach (var scaleY in dbScaleYs) {
				var gridSegments = new PathSegmentCollection
				{
					new LineSegment {
						Point = new Point(
							ScaleMarginLeft,
							scaleY
						)
					},
					new LineSegment {
						Point = new Point(
							cw - ScaleMarginRight,
							scaleY
						)
					}
				};

				var gridLine = new PathFigure {
					StartPoint = new Point(
						ScaleMarginLeft,
						scaleY
					),
					Segments = gridSegments
				};

				gridLines.Add(gridLine);
			}

			var gridLinesGeometry = new PathGeometry {
				Figures = gridLines
			};

			var gridLinesPath = new Path {
				Stroke = _brushGrid,
				StrokeThickness = 1,
				Data = gridLinesGeometry
			};

			//Draw Scales
			foreach (var (frequency, label) in
				new[] {
					(20.0, "20"),
					(100.0, "100"),
					(1000.0, "1k"),
					(10000.0, "10k"),
					(20000.0, "20k")
				}
			) {
				// Measuring fills DesiredSize, whose width is used to center each label under its
				// frequency line.
				var measureSize = new Size(
					100, /* arbitrary size*/
					200 /* arbitrary size*/
				);

				var text = new TextBlock {
					Foreground = _brushText,
					Text = label
				};

				text.Measure(measureSize);

				var size = text.DesiredSize;

				// Center text
				text.Margin = new Thickness(
					GetFrequencyX(frequency) -
					size.Width / 2,
					ch -
					ScaleMarginBottom +
					1,
					0,
					0
				);

				Canvas.Children.Add(
					text
				);
			}

			// Only -12, -6, 0, 6 and 12 get labels. Each sits right-aligned 2 px left of the plot
			// and is centered vertically on its grid line.
			foreach (
				var scale in DbScale.Where(db => db % 6 == 0)
			) {
				var text = new TextBlock {
					Foreground = _brushText,
					Text = scale.ToString(
						CultureInfo.InvariantCulture
					)
				};

				var measureSize = new Size(
					100, /* arbitrary size*/
					200 /* arbitrary size*/
				);

				text.Measure(measureSize);

				var size = text.DesiredSize;

				// Center text
				text.Margin = new Thickness(
					ScaleMarginLeft -
					size.Width - 2,
					GetDbY(scale) -
					size.Height /
					2,
					0,
					0
				);

				Canvas.Children.Add(
					text
				);
			}

			// The frame and grid are added before the curves and markers. Later children paint on
			// top, so the curves cover the grid.
			Canvas.Children.Add(borderPath);

			Canvas.Children.Add(gridLinesPath);

			if (EQ is not null) {
				// Gets the summed curve plus one open outline per band index. Each outline starts
				// and ends on the overall gain line, so closing and filling it tints the area the
				// band adds or removes.
				GraphEQResponse(out var responseSum,
					out var filterGraphs
				);

				foreach (
					var id in filterGraphs.Keys
				) {
					var filterResponse = filterGraphs[id];

					filterResponse.IsClosed = true;
					filterResponse.IsFilled = true;

					var responseGeometry = new PathGeometry {
						Figures = [
							filterResponse
						]
					};

					// Uses the band's own color; if no band has this index, it uses the palette
					// entry at index modulo the palette length.
					var bandColor = EQ.Bands.FirstOrDefault(
						b => b.Index == id
					)?.IdColor ?? EQBandViewModel.IdColors[
						id % EQBandViewModel.IdColors.Length
					];

					// Outline at alpha 127 and fill at 51 (about 50% and 20%) so overlapping bands
					// stay visible beneath the summed curve.
					var magnitudeColor =
						Color.FromArgb(127,
							bandColor.R,
							bandColor.G,
							bandColor.B
						);

					var fillColor = Color.FromArgb(51,
						bandColor.R,
						bandColor.G,
						bandColor.B
					);

					var pathResponse = new Path {
						StrokeThickness = 1,
						Stroke =
							new SolidColorBrush(
								magnitudeColor
							),
						Data = responseGeometry,
						Fill = new SolidColorBrush(
							fillColor
						)
					};

					Canvas.Children.Add(
						pathResponse
					);
				}

				var sumPathGeometry = new PathGeometry {
					Figures = [
						responseSum
					]
				};

				// The sum is drawn 5 px wide and after all band areas, so it stays on top.
				var sumPath = new Path {
					Stroke = _brushMagnitude,
					StrokeThickness = 5,
					Data = sumPathGeometry
				};

				Canvas.Children.Add(
					sumPath
				);
				// Rebuilt on every draw; the mouse-down hit test uses exactly these positions.
				_bandPoints.Clear();
				var gain = EQ.Gain;
				// Only parametric and gain bands take a running number starting at 1. Other types
				// get letters, and unused bands get empty text.
				var bandNo = 1;
				foreach (var band in EQ.Bands) {
					var centreX = 0.0;
					var centreY = 0.0;

					// Shelf, parametric and gain bands sit at their frequency and at overall gain
					// plus band gain. Pass filters sit on the overall gain line. A missing
					// frequency defaults to 1 kHz. NotInUse bands keep (0, 0), which the marker
					// loop skips.
					switch (band.Type) {
						case FilterTypes.HighShelf:
						case FilterTypes.LowShelf:
							centreX = GetFrequencyX(band.CenterFrequency ?? 1000);
							centreY = GetDbY(gain + (band.Gain ?? 0));
							break;
						case FilterTypes.ParametricEQ:
						case FilterTypes.Gain:
							centreX = GetFrequencyX(band.CenterFrequency ?? 1000);
							centreY = GetDbY(gain + (band.Gain ?? 0));
							break;
						case FilterTypes.Allpass:
						case FilterTypes.HighPass:
						case FilterTypes.LowPass:
							centreX = GetFrequencyX(band.CenterFrequency ?? 1000);
							centreY = GetDbY(gain);
							break;
					}

					// A type outside the listed ones throws. The catch in DrawEQ turns that into
					// the error message and leaves the rest of the frame undrawn.
					var bandNoText = band.Type switch
					{
						FilterTypes.ParametricEQ => $"{bandNo++}",
						FilterTypes.Gain => $"{bandNo++}",
						FilterTypes.Allpass => "A",
						FilterTypes.HighPass => "H",
						FilterTypes.LowPass => "L",
						FilterTypes.HighShelf => "HS",
						FilterTypes.LowShelf => "LS",
						FilterTypes.NotInUse => "",
						_ => throw new InvalidOperationException()
					};

					// Remembers the selected band's point so its marker can be drawn opaque below.
					if (band == SelBand) {
						_selBandPoint = new Point(centreX, centreY);
					}

					_bandPoints.Add((band.Index, new Point(centreX, centreY), bandNoText));
				}

				// Handles are cleared first so they vanish when no band is selected or the band
				// has no positive bandwidth.
				_pointF1 = null;
				_pointF2 = null;

				// Bandwidth selector
				if (SelBand is { Bandwidth: > 0 }) {
					if (!SelBand.MultiViewModel.IsMultiDevice || SelBand.MultiViewModel.IsSelected) {
						// Places handles at the band's gain height and at frequencies mirrored
						// around the center on the log axis: f1 = freq + freq / bandwidth / 2, and
						// f2 = freq² / f1. Example: 1000 Hz with bandwidth 1 gives diff 500, f1 =
						// 1500 and f2 ≈ 666.7. _pointF1 holds the lower one.
						var freq = SelBand.CenterFrequency ?? 1000;
						var diff = freq / SelBand.Bandwidth!.Value / 2;
						var f1 = freq + diff;

						var f2 = freq * (freq / f1);
						_pointF1 = new Point(
							GetFrequencyX(f2),
							GetDbY(gain + (SelBand.Gain ?? 0))
						);
						_pointF2 =
							new Point(
								GetFrequencyX(f1),
								GetDbY(
									gain + (SelBand.Gain ?? 0)
								)
							);
					}
					else {
						_pointF1 = null;
						_pointF2 = null;
					}
				}

				if (
					_pointF1 is not null &&
					_pointF2 is not null &&
					SelBand is not null
				) {
					// Both handles and the line joining them use the selected band's color, with 4
					// px verticals and a 1 px horizontal.
					var color = SelBand.IdColor;

					//Vertical lines
					var selectorFigures = new PathFigureCollection {
						Figure(_pointF1.Value),
						Figure(_pointF2.Value)
					};

					AddPath(selectorFigures, 4);

					// Horizontal line
					var lineFigure = new PathFigure();
					var lineSegments = new PathSegmentCollection
					{
						new LineSegment {
							Point = new Point(
								_pointF2.Value.X,
								_pointF2.Value.Y
							)
						},
						new LineSegment {
							Point = new Point(
								_pointF1.Value.X,
								_pointF1.Value.Y
							)
						}
					};

					// StartPoint is set from the first segment because a PathFigure otherwise
					// starts at (0, 0) and would draw a stray line from the corner.
					if (lineSegments[0] is LineSegment lineStart) {
						lineFigure.StartPoint = lineStart.Point;
					}

					lineFigure.Segments = lineSegments;

					AddPath(new PathFigureCollection { lineFigure }, 1);

					// Captures color from the enclosing block.
					void AddPath(
						PathFigureCollection figures,
						double thickness
					) {
						var pathBw = new Path {
							Data = new PathGeometry {
								Figures = figures
							}
						};

						pathBw.Stroke =
							new SolidColorBrush(
								color
							);
						pathBw.StrokeThickness =
							thickness;

						Canvas.Children.Add(
							pathBw
						);
					}

					// Builds a vertical line from 15 px above to 15 px below a handle point.
					PathFigure Figure(Point selector) {
						var pathFigure = new PathFigure();
						var pathSegments = new PathSegmentCollection
						{
							new LineSegment {
								Point = new Point(
									selector.X,
									selector.Y - BandwidthSelectorHeight
								)
							},
							new LineSegment {
								Point = new Point(
									selector.X,
									selector.Y +
									BandwidthSelectorHeight
								)
							}
						};

						if (pathSegments[0] is LineSegment line) {
							pathFigure.StartPoint = line.Point;
						}

						pathFigure.Segments = pathSegments;

						return pathFigure;
					}
				}

				// Centers
				foreach (var bandPoint in _bandPoints) {
					var band = EQ.Bands.FirstOrDefault(
						b => b.Index == bandPoint.Index
					);

					// Skips NotInUse bands stored at (0, 0). A real marker can't land there
					// because GetFrequencyX never returns less than the left margin.
					if (
						Math.Abs(
							bandPoint.Point.X - 0
						) <= 0.5 &&
						Math.Abs(
							bandPoint.Point.Y - 0
						) <= 0.5
					) {
						continue;
					}

					// Markers are drawn at alpha 180, and at 255 where the point equals the
					// selected band's point. The match is by position, so another band at exactly
					// the same spot is also drawn opaque.
					var alpha = 180;

					if (bandPoint.Point ==
						_selBandPoint) {
						alpha =
							255;
					}

					var color =
						band?.IdColor
						??
						EQBandViewModel
							.IdColors[
								bandPoint
									.Index %
								EQBandViewModel
									.IdColors
									.Length
							];

					// Color is a struct, so this changes only the local copy, not the band's
					// stored color.
					color.A =
						(byte)
						alpha;

					var point =
						new Ellipse {
							Width =
								SelectionCircleWidth,
							Height =
								SelectionCircleWidth,
							Fill
								=
								new
									SolidColorBrush(
										color
									)
						};

					Canvas.Children.Add(
						point
					);

					// Offsets by half the diameter so the circle's center lies on the band point.
					Canvas.SetLeft(
						point,
						bandPoint.Point.X -
						SelectionCircleWidth / 2.0
					);

					Canvas.SetTop(
						point,
						bandPoint.Point.Y -
						SelectionCircleWidth / 2.0
					);

					var bandNoText =
						new TextBlock {
							FontSize = 10,
							Foreground = Evvofen.GUI.Brushes.PrimaryWhiteBrush,
							Text = bandPoint.Text
						};

					Canvas.Children.Add(
						bandNoText
					);

					// Measured with unbounded space to get the label's natural size, which is used
					// to center the text inside the circle.
					bandNoText.Measure(
						new Size(
							double.PositiveInfinity,
							double.PositiveInfinity
						)
					);

					var sizeNoText = bandNoText.DesiredSize;

					Canvas.SetLeft(
						bandNoText,
						bandPoint.Point.X -
						sizeNoText.Width /
						2.0
					);

					Canvas.SetTop(
						bandNoText,
						bandPoint.Point.Y -
						sizeNoText.Height /
						2.0
					);
				}
			}
		}
		catch {
			Messages.SendError(
				"Error drawing eq."
			);
		}
	}

	/// <summary>
	/// Returns the low shelf's magnitude in dB at freq. The response tends to the full gain far
	/// below centerFreq and to 0 dB far above it. V0 is the square root of the linear gain
	/// (gain/40), and alpha comes from the slope: slope 1 gives alpha = 1/√3 ≈ 0.577. Gain 0 makes
	/// V0 = 1, so numerator and denominator are equal and the result is 0 dB everywhere. A
	/// centerFreq of 0 returns 0.
	/// </summary>
	public static double ComputeShelvingLow(
		int centerFreq,
		double freq, // freq
		double gain,
		double slope
	) {
		if (centerFreq == 0) return 0;
		var V0 = Math.Pow(10, gain / 40);
		var alpha =
			1 / Math.Sqrt(
				Math.Pow(
					V0 + 1 / V0,
					1 / slope - 1
				) + 2
			);

		return 20 * Math.Log10(
			V0 * Math.Sqrt((
				Math.Pow(
						alpha,
						2
					) *
				Math.Pow(
					V0,
					2
				) *
				Math.Pow(
					centerFreq,
					4
				) - (2 * Math.Pow(
						alpha,
						2
					) - 1) *
				Math.Pow(
					freq,
					2
				) *
				V0 * Math.Pow(
					centerFreq,
					2
				) +
				Math.Pow(
					alpha,
					2
				) *
				Math.Pow(
					freq,
					4
				)
			) /
			(Math.Pow(
					alpha,
					2
				) *
			Math.Pow(
				centerFreq,
				4
			) - (2 * Math.Pow(
					alpha,
					2
				) - 1) *
			Math.Pow(
				freq,
				2
			) *
			V0 * Math.Pow(
				centerFreq,
				2
			) + Math.Pow(
				alpha,
				2
			) *
			Math.Pow(
				freq,
				4
			) * Math.Pow(
				V0,
				2
			)))
		);
	}

	/// <summary>
	/// Mirror of ComputeShelvingLow: V0² moves from the centerFreq⁴ term to the freq⁴ term. The
	/// result is therefore 0 dB far below centerFreq and the full gain far above it. A centerFreq
	/// of 0 returns 0.
	/// </summary>
	public static double ComputeShelvingHigh(
		double centerFreq,
		double freq, // freq
		double gain,
		double slope
	) {
		if (centerFreq == 0.0)
			return 0;
		var V0 = Math.Pow(
			10,
			gain / 40
		);

		var alpha =
			1 / Math.Sqrt(
				Math.Pow(
					V0 + 1 / V0,
					1 / slope - 1
				) + 2
			);

		return 20 * Math.Log10(
			V0 * Math.Sqrt((
				Math.Pow(
						alpha,
						2
					) *
				Math.Pow(
					centerFreq,
					4
				) - (2 * Math.Pow(
						alpha,
						2
					) - 1) *
				Math.Pow(
					freq,
					2
				) *
				V0 * Math.Pow(
					centerFreq,
					2
				) +
				Math.Pow(
					alpha,
					2
				) *
				Math.Pow(
					freq,
					4
				) * Math.Pow(
					V0,
					2
				)
			) /
			(Math.Pow(
					alpha,
					2
				) *
			Math.Pow(
				V0,
				2
			) *
			Math.Pow(
				centerFreq,
				4
			) - (2 * Math.Pow(
					alpha,
					2
				) - 1) *
			Math.Pow(
				freq,
				2
			) *
			V0 * Math.Pow(
				centerFreq,
				2
			) + Math.Pow(
				alpha,
				2
			) *
			Math.Pow(
				freq,
				4
			)))
		);
	}

	/// <summary>
	/// Peaking magnitude in dB with linear V0 = 10^(gain/20). At freq = centerFreq everything but
	/// V0² cancels, so the result equals gain. Far from the center it tends to 0 dB. With q = 0 the
	/// q terms vanish and the result is the full gain at every frequency.
	/// </summary>
	public static double ComputePEQ(
		double centerFreq,
		double freq, // freq
		double gain,
		double q
	) {
		var V0 = Math.Pow(
			10,
			gain / 20
		);

		return 20 * Math.Log10(
			Math.Sqrt(
				Math.Pow(
					q,
					2
				) * V0 * Math.Pow(
					centerFreq,
					4
				) +
				Math.Pow(
					q,
					2
				) * V0 *
				Math.Pow(
					freq,
					4
				) + Math.Pow(
					centerFreq,
					2
				) *
				(Math.Pow(
						freq,
						2
					) *
				Math.Pow(
					V0,
					2
				) - 2 * Math.Pow(
					q,
					2
				) *
				Math.Pow(
					freq,
					2
				) * V0)
			) /
			Math.Sqrt(
				Math.Pow(
					q,
					2
				) * V0 * Math.Pow(
					centerFreq,
					4
				) +
				Math.Pow(
					q,
					2
				) * V0 *
				Math.Pow(
					freq,
					4
				) + Math.Pow(
					centerFreq,
					2
				) *
				(Math.Pow(
						freq,
						2
					) - 2 * Math.Pow(
						q,
						2
					) *
				Math.Pow(
					freq,
					2
				) * V0))
		);
	}

	/// <summary>
	/// Each term has the form fc² / √(fc⁴ − (f·fc)²(2 − 1/Q²) + f⁴). This is a second-order
	/// low-pass magnitude with the Q given by the constant, and its value at freq = centerFreq is
	/// 20·log10(Q), e.g. about −3 dB for 0.707. Slopes 12 and 18 use one term, 24 and 30 use two,
	/// and 36 uses three. Any other slope, including 0, returns 0 dB.
	/// </summary>
	public static double ComputeLowPass(
		double centerFreq,
		double freq, // freq
		int slope
	) {
		if (centerFreq == 0.0)
			return 0;

		return slope switch {
			12 =>
				20 * Math.Log10(
					centerFreq *
					centerFreq /
					Math.Sqrt(
						Math.Pow(
							centerFreq,
							4
						) -
						Math.Pow(
							freq *
							centerFreq,
							2
						) * (2 -
							1 / Math.Pow(
								.707,
								2
							)) +
						Math.Pow(
							freq,
							4
						)
					)
				),
			18 =>
				20 * Math.Log10(
					centerFreq *
					centerFreq /
					Math.Sqrt(
						Math.Pow(
							centerFreq,
							4
						) -
						Math.Pow(
							freq *
							centerFreq,
							2
						) * (2 -
							1 / Math.Pow(
								1,
								2
							)) +
						Math.Pow(
							freq,
							4
						)
					)
				),
			24 =>
				20 * Math.Log10(
						centerFreq *
						centerFreq /
						Math.Sqrt(
							Math.Pow(
								centerFreq,
								4
							) -
							Math.Pow(
								freq *
								centerFreq,
								2
							) * (2 -
								1 / Math.Pow(
									.54,
									2
								)) +
							Math.Pow(
								freq,
								4
							)
						)
					) +
					20 *
					Math.Log10(
						centerFreq *
						centerFreq /
						Math.Sqrt(
							Math.Pow(
								centerFreq,
								4
							) -
							Math.Pow(
								freq *
								centerFreq,
								2
							) *
							(2 -
							 1 / Math.Pow(
								 1.31,
								 2
							 )) +
							Math.Pow(
								freq,
								4
							)
						)
					),
			30 =>
				20 * Math.Log10(
						centerFreq *
						centerFreq /
						Math.Sqrt(
							Math.Pow(
								centerFreq,
								4
							) -
							Math.Pow(
								freq *
								centerFreq,
								2
							) * (2 -
								1 / Math.Pow(
									.54,
									2
								)) +
							Math.Pow(
								freq,
								4
							)
						)
					) +
					20 * Math.Log10(
						centerFreq *
						centerFreq /
						Math.Sqrt(
							Math.Pow(
								centerFreq,
								4
							) -
							Math.Pow(
								freq *
								centerFreq,
								2
							) * (2 -
								1 / Math.Pow(
									1.85,
									2
								)) +
							Math.Pow(
								freq,
								4
							)
						)
					),
			36 =>
				20 * Math.Log10(
						centerFreq *
						centerFreq /
						Math.Sqrt(
							Math.Pow(
								centerFreq,
								4
							) -
							Math.Pow(
								freq *
								centerFreq,
								2
							) * (2 -
								1 / Math.Pow(
									.54,
									2
								)) +
							Math.Pow(
								freq,
								4
							)
						)
					) +
					20 * Math.Log10(
						centerFreq *
						centerFreq /
						Math.Sqrt(
							Math.Pow(
								centerFreq,
								4
							) -
							Math.Pow(
								freq *
								centerFreq,
								2
							) * (2 -
								1 / Math.Pow(
									1.85,
									2
								)) +
							Math.Pow(
								freq,
								4
							)
						)
					) +
					20 * Math.Log10(
						centerFreq *
						centerFreq /
						Math.Sqrt(
							Math.Pow(
								centerFreq,
								4
							) -
							Math.Pow(
								freq *
								centerFreq,
								2
							) * (2 -
								1 / Math.Pow(
									.707,
									2
								)) +
							Math.Pow(
								freq,
								4
							)
						)
					),
			_ => 0
		};
	}

	/// <summary>
	/// Same sections as ComputeLowPass with freq² in place of centerFreq² in each numerator, which
	/// gives the high-pass form. Slope 12 at freq = centerFreq gives 20·log10(0.707) ≈ −3 dB.
	/// Unlisted slopes and a centerFreq of 0 return 0.
	/// </summary>
	public static double ComputeHighPass(
		double centerFreq,
		double freq,
		int slope
	) {
		if (centerFreq == 0.0)
			return 0;

		return slope switch {
			12 => 20 * Math.Log10(
				freq *
				freq /
				Math.Sqrt(
					Math.Pow(
						centerFreq,
						4
					) -
					Math.Pow(
						freq *
						centerFreq,
						2
					) *
					(2 - 1 /
					 Math.Pow(
						 .707,
						 2
					 )) +
					Math.Pow(
						freq,
						4
					)
				)
			),
			18 => 20 * Math.Log10(
				freq *
				freq /
				Math.Sqrt(
					Math.Pow(
						centerFreq,
						4
					) -
					Math.Pow(
						freq *
						centerFreq,
						2
					) *
					(2 - 1 /
					 Math.Pow(
						 1,
						 2
					 )) +
					Math.Pow(
						freq,
						4
					)
				)
			),
			24 => 20 * Math.Log10(
					freq *
					freq /
					Math.Sqrt(
						Math.Pow(
							centerFreq,
							4
						) -
						Math.Pow(
							freq *
							centerFreq,
							2
						) *
						(2 -
						 1 / Math.Pow(
							 .54,
							 2
						 )) +
						Math.Pow(
							freq,
							4
						)
					)
				) +
				20 * Math.Log10(
					freq *
					freq /
					Math.Sqrt(
						Math.Pow(
							centerFreq,
							4
						) -
						Math.Pow(
							freq *
							centerFreq,
							2
						) *
						(2 -
						 1 / Math.Pow(
							 1.31,
							 2
						 )) +
						Math.Pow(
							freq,
							4
						)
					)
				),
			30 => 20 * Math.Log10(
					freq *
					freq /
					Math.Sqrt(
						Math.Pow(
							centerFreq,
							4
						) -
						Math.Pow(
							freq *
							centerFreq,
							2
						) *
						(2 -
						 1 / Math.Pow(
							 .54,
							 2
						 )) +
						Math.Pow(
							freq,
							4
						)
					)
				) +
				20 * Math.Log10(
					freq *
					freq /
					Math.Sqrt(
						Math.Pow(
							centerFreq,
							4
						) -
						Math.Pow(
							freq *
							centerFreq,
							2
						) *
						(2 -
						 1 / Math.Pow(
							 1.85,
							 2
						 )) +
						Math.Pow(
							freq,
							4
						)
					)
				),
			36 => 20 * Math.Log10(
					freq *
					freq /
					Math.Sqrt(
						Math.Pow(
							centerFreq,
							4
						) -
						Math.Pow(
							freq *
							centerFreq,
							2
						) *
						(2 -
						 1 / Math.Pow(
							 .54,
							 2
						 )) +
						Math.Pow(
							freq,
							4
						)
					)
				) +
				20 * Math.Log10(
					freq *
					freq /
					Math.Sqrt(
						Math.Pow(
							centerFreq,
							4
						) -
						Math.Pow(
							freq *
							centerFreq,
							2
						) *
						(2 -
						 1 / Math.Pow(
							 1.85,
							 2
						 )) +
						Math.Pow(
							freq,
							4
						)
					)
				) +
				20 * Math.Log10(
					freq *
					freq /
					Math.Sqrt(
						Math.Pow(
							centerFreq,
							4
						) -
						Math.Pow(
							freq *
							centerFreq,
							2
						) *
						(2 -
						 1 / Math.Pow(
							 .707,
							 2
						 )) +
						Math.Pow(
							freq,
							4
						)
					)
				),
			_ => 0
		};
	}

	private void GraphEQResponse(
		out PathFigure magFig,
		out Dictionary<int, PathFigure> filterMagFigs
	) {
		magFig = new PathFigure();
		var pathSegments = new PathSegmentCollection();

		var frequencies = new List<double>();
		// freqExp = log2(1000)/255, so sample i is 20·1000^(i/255): 20 Hz at i = 0 and 20 kHz at i
		// = 255.
		var freqExp = Math.Log(1000, 2) / 255;

		for (var i = 0; i < 256; i++) {
			frequencies.Add(20 * Math.Pow(2, i * freqExp));
		}

		var gain = EQ.Gain;
		filterMagFigs = new Dictionary<int, PathFigure>();

		// Each band's figure starts on the overall gain line at the first frequency. Band indices
		// must be distinct, or Add throws and DrawEQ reports the error.
		foreach (var band in EQ.Bands) {
			var filterFigure = new PathFigure();
			filterFigure.Segments = [
				new LineSegment {
					Point = new Point(
						GetFrequencyX(
							frequencies[0]
						),
						GetDbY(gain)
					)
				}
			];

			filterMagFigs.Add(
				band.Index,
				filterFigure
			);
		}

		foreach (var freqRaw in frequencies) {
			// The sum starts from the overall gain. Allpass, Gain and NotInUse types leave
			// bandResponse at 0, and disabled bands still get their own curve but add nothing to
			// the sum.
			var bandResponseSum = gain;

			foreach (var band in EQ.Bands) {
				var bandResponse = 0.0;

				if (band.Type == FilterTypes.HighShelf) {
					bandResponse = ComputeShelvingHigh(
						band.CenterFrequency ?? 0,
						freqRaw,
						band.Gain ?? 0,
						band.ShelfSlope ?? 0
					);
				}

				if (band.Type == FilterTypes.LowShelf) {
					bandResponse = ComputeShelvingLow(
						band.CenterFrequency ?? 0,
						freqRaw,
						band.Gain ?? 0,
						band.ShelfSlope ?? 0
					);
				}

				if (band.Type == FilterTypes.ParametricEQ) {
					bandResponse = ComputePEQ(
						band.CenterFrequency ?? 0,
						freqRaw,
						band.Gain ?? 0,
						band.Bandwidth ?? 0
					);
				}

				if (band.Type == FilterTypes.HighPass) {
					bandResponse =
						ComputeHighPass(
							band.CenterFrequency ??
							0,
							freqRaw,
							band.Slope ?? 0
						);
				}

				if (band.Type == FilterTypes.LowPass) {
					bandResponse =
						ComputeLowPass(
							band.CenterFrequency ??
							0,
							freqRaw,
							band.Slope ?? 0
						);
				}

				if (band.Enabled) {
					bandResponseSum += bandResponse;
				}

				var path = filterMagFigs[band.Index];

				// Each band curve is clamped to the DbScale range so its filled area stays inside
				// the plot.
				bandResponse = Math.Max(
					gain + bandResponse,
					DbScale[0]
				);

				bandResponse = Math.Min(
					bandResponse,
					DbScale.Last()
				);

				path.Segments.Add(
					new
						LineSegment {
							Point
								=
								new
									Point(
										GetFrequencyX(
											freqRaw
										),
										GetDbY(
											bandResponse
										)
									)
						}
				);
			}

			// The sum isn't clamped; points outside the range are left out, and the line joins the
			// nearest in-range points on either side.
			if (bandResponseSum >= DbScale[0] &&
				bandResponseSum <= DbScale.Last()
			) {
				pathSegments.Add(
					new
						LineSegment {
							Point
								=
								new
									Point(
										GetFrequencyX(
											freqRaw
										),
										GetDbY(
											bandResponseSum
										)
									)
						}
				);
			}
		}


		// Closes each band outline back on the gain line at the last frequency. Its first segment
		// also serves as its start point.
		foreach (var filterMagFig in filterMagFigs.Values) {
			filterMagFig.Segments.Add(
				new
					LineSegment {
						Point
							=
							new
								Point(
									GetFrequencyX(
										frequencies
											.Last()
									),
									GetDbY(
										gain
									)
								)
					}
			);


			if (filterMagFig.Segments[0] is LineSegment line) {
				filterMagFig.StartPoint =
					line
						.Point;
			}
		}

		magFig.Segments = pathSegments;
		// If every sum point fell out of range, the figure stays empty and no sum line appears.
		if (pathSegments.FirstOrDefault() is LineSegment pathLine) {
			magFig.StartPoint = pathLine.Point;
		}
	}

	/// <summary>
	/// Inverse of GetFrequencyX, without the clamp. With 200 px per decade, x = 230 gives 10^(1 +
	/// log10 20) = 200 Hz.
	/// </summary>
	private double GetXFrequency(double x) {
		return Math.Pow(
			10,
			(x - ScaleMarginLeft) /
			_decadeWidth +
			_leftScaleDecade
		);
	}

	/// <summary>
	/// Inverse of GetDbY. At 20 px per dB, a point 120 px above the center gives +6 dB.
	/// </summary>
	private double GetYdB(double y) {
		return (_centerPx - y) /
		         _decibelHeight;
	}

	/// <summary>
	/// One entry per band from the last draw: the band index, the marker center and the label text.
	/// </summary>
	private readonly
		List<(int
			Index, Point
			Point, string
			Text)> _bandPoints =
		[];

	// Selected marker
	private Point? _selBandPoint;

	// Bandwidth selectors
	private Point? _pointF1;
	/// <summary>
	/// Pixel positions of the lower (_pointF1) and upper (_pointF2) bandwidth handles of the
	/// selected band; null when no handles were drawn.
	/// </summary>
	private Point? _pointF2;

	/// <summary>
	/// Markers take priority. The first band in list order whose marker lies within 10 px, is in
	/// use and isn't blocked by the multi-device rule becomes selected and starts a center drag.
	/// Otherwise, a press within 16 px of a handle starts a bandwidth drag and keeps the current
	/// selection.
	/// </summary>
	private void cnvEQ_MouseLeftButtonDown(
		object sender,
		System.Windows.Input.MouseButtonEventArgs e
	) {
		var mouse = System.Windows.Input.Mouse.GetPosition(
			sender as System.Windows.IInputElement
		);

		foreach (var bandPoint in _bandPoints) {
			var band = EQ.Bands
				.FirstOrDefault(
					b =>
						b.Index ==
						bandPoint.Index
				);

			if (band is null) {
				continue;
			}

			var distance = Math.Sqrt(
				Math.Pow(
					mouse.X -
					bandPoint.Point.X,
					2
				) +
				Math.Pow(
					mouse.Y -
					bandPoint.Point.Y,
					2
				)
			);

			if (distance >=
				SelectionCircleWidth / 2 ||
				band.Type ==
				FilterTypes.NotInUse
			) {
				continue;
			}

			if (band.MultiViewModel.IsMultiDevice && !band.MultiViewModel.IsSelected) {
				continue;
			}

			SelBand = band;
			_origCenter = SelBand.CenterFrequency ?? 1000;
			_origGain = SelBand.Gain ?? 0;
			_dragMode = DragModeCenter;

			return;
		}

		// Without drawn handles, a press away from any marker does nothing.
		if (_pointF1 == null ||
			_pointF2 == null
		) {
			return;
		}

		// set to point onY if in range
		if (Math.Abs(mouse.Y - _pointF1.Value.Y) < 8) {
			mouse.Y = (int)_pointF1.Value.Y;
		}

		var dist1 = Math.Sqrt(
			Math.Pow(
				mouse.X -
				_pointF1.Value.X,
				2
			) +
			Math.Pow(
				mouse.Y -
				_pointF1.Value.Y,
				2
			)
		);

		var dist2 = Math.Sqrt(
			Math.Pow(
				mouse.X -
				_pointF2.Value.X,
				2
			) +
			Math.Pow(
				mouse.Y -
				_pointF2.Value.Y,
				2
			)
		);

		if (dist1 < SelectionCircleWidth - 4 ||
			dist2 < SelectionCircleWidth - 4
		) {
			_dragMode = DragModeBandwidth;
		}
	}

	/// <summary>
	/// Waits DrawDelay between checks, so a burst of property changes during a drag causes at most
	/// one redraw per interval. A changed DrawDelay takes effect at the next wait.
	/// </summary>
	private async Task DrawLoopAsync() {
		while (!_disposed) {
			await
				Task.Delay(DrawDelay);

			if (!_drawRequested) {
				continue;
			}

			DrawEQ();

			_drawRequested = false;
		}
	}

	/// <summary>
	/// Acts only while a band is selected and a drag mode is set. The pointer is converted through
	/// the scales of the last draw and clamped to 20 Hz–20 kHz and ±12 dB.
	/// </summary>
	private void cnvEQ_MouseMove(
		object sender,
		System.Windows.Input.MouseEventArgs e
	) {
		var band = SelBand;

		if (band is null) {
			return;
		}

		var mouse = System.Windows.Input.Mouse.GetPosition(
			sender as System.Windows.IInputElement
		);

		var gain = GetYdB(
			mouse.Y
		);

		var center = GetXFrequency(
			mouse.X
		);

		if (gain < -12) {
			gain = -12;
		}
		else if (gain > 12) {
			gain = 12;
		}

		if (center < 20) {
			center = 20;
		}
		else if (center >
				 20000
		) {
			center = 20000;
		}

		switch (_dragMode) {
			// Frequency and gain each keep their original value until the pointer is more than 10
			// px horizontally or 5 px vertically from the original marker. Gain is stored relative
			// to the overall gain: a pointer at +4 dB with EQ gain 1 sets band gain 3. Frequency
			// is truncated to an integer.
			case DragModeCenter: {
				var posNow = Math.Abs(
					GetFrequencyX(
						_origCenter
					) - mouse.X
				);

				band.CenterFrequency =
					posNow > 10
						? (int)center
						: (int)_origCenter;

				var posNowGain = Math.Abs(
					GetDbY(EQ.Gain + _origGain) -
					mouse.Y
				);

				band.Gain =
					posNowGain > 5
						? gain - EQ.Gain
						: _origGain;

				break;
			}
			// The pointer-to-center frequency ratio r (always at least 1, from either side)
			// becomes Bandwidth = r / (r² − 1). The 1.0001 floor keeps the divisor positive.
			// Example: 2 kHz or 500 Hz against a 1 kHz center gives r = 2 and Bandwidth ≈ 0.667.
			case DragModeBandwidth: {
				var f0 = band.CenterFrequency ?? 1000;

				var bandwidth = center >= f0
					? center / f0
					: f0 / center;

				//transform from frequency difference to bandwidth setting
				bandwidth = Math.Max(
					bandwidth,
					1.0001
				);

				band.Bandwidth =
					bandwidth /
					(bandwidth * bandwidth - 1);

				break;
			}
		}
	}

	private void cnvEQ_MouseLeave(
		object sender,
		System.Windows.Input.MouseEventArgs e
	) {
		// Ends any drag, and the redraw shows the final state.
		_dragMode =
			DragModeNone;

		RequestDraw();
	}

	private void cnvEQ_MouseLeftButtonUp(
		object sender,
		System.Windows.Input.MouseEventArgs e
	) {
		_dragMode =
			DragModeNone;

		RequestDraw();
	}

	/// <summary>
	/// Arrow keys move the selected band by one screen pixel. Left and Right convert its frequency
	/// to X, shift it by 1 px and convert back, truncating to an integer. Up and Down do the same
	/// with the band gain, where Up lowers Y and so raises gain: at 20 px per dB one press changes
	/// gain by 0.05 dB.
	/// </summary>
	private void cnvEQ_KeyDown(
		object sender,
		System.Windows.Input.KeyEventArgs e
	) {
		var band = SelBand;

		if (band is null) {
			return;
		}

		switch (e.Key) {
			case System.Windows.Input.Key.Left: {
				if (band.CenterFrequency !=
					null
				) {
					var pos =
						GetFrequencyX(
							(double
								)
								band
									.CenterFrequency
						);

					band.CenterFrequency =
						(int)GetXFrequency(
							pos - 1
						);
				}

				break;
			}
			case System.Windows.Input.Key.Right: {
				if (band.CenterFrequency !=
					null
				) {
					var pos =
						GetFrequencyX(
							(double
								)
								band
									.CenterFrequency
						);

					band.CenterFrequency =
						(int)GetXFrequency(
							pos + 1
						);
				}

				break;
			}
			case System.Windows.Input.Key.Up: {
				if (band.Gain !=
					null
				) {
					double pos =
						GetDbY((double)
							band
								.Gain);

					band.Gain =
						GetYdB(pos - 1);
				}

				break;
			}
			case System.Windows.Input.Key.Down: {
				if (band.Gain !=
					null
				) {
					double pos =
						GetDbY((double)
							band
								.Gain);

					band.Gain =
						GetYdB(pos + 1);
				}

				break;
			}
		}
	}

	/// <summary>
	/// Removing a handler that isn't attached does nothing in .NET, so RegisterEvents can call this
	/// first and never attach a handler twice. Only bands currently in EQ.Bands are unhooked.
	/// </summary>
	public void UnregisterEvents() {
		Canvas.MouseLeftButtonDown -=
			cnvEQ_MouseLeftButtonDown;

		Canvas.KeyDown -= cnvEQ_KeyDown;

		Canvas.MouseLeave -=
			cnvEQ_MouseLeave;

		Canvas.MouseLeftButtonUp -=
			cnvEQ_MouseLeftButtonUp;

		Canvas.MouseMove -= cnvEQ_MouseMove;

		Canvas.SizeChanged -=
			CnvEQ_OnSizeChanged;

		EQ.PropertyChanged -= EQ_PropertyChanged;

		foreach (var band in EQ.Bands) {
			band.PropertyChanged -= EQ_PropertyChanged;
		}

	}

	/// <summary>
	/// Shared by the EQ and every band. The check compares the name string only, so a change to
	/// EQ.Gain raised as "Gain" also triggers a redraw.
	/// </summary>
	private void EQ_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) {

		if (new[] {
			    nameof(EQBandViewModel.Type),
			    nameof(EQBandViewModel.CenterFrequency),
			    nameof(EQBandViewModel.Bandwidth),
			    nameof(EQBandViewModel.FilterClass),
			    nameof(EQBandViewModel.Gain),
			    nameof(EQBandViewModel.Slope),
			    nameof(EQBandViewModel.ShelfSlope)
		    }.Contains(e.PropertyName)) {
			RequestDraw();
		}
	}

	/// <summary>
	/// Bands added to EQ.Bands after this call aren't hooked until RegisterEvents runs again.
	/// </summary>
	public void RegisterEvents() {
		UnregisterEvents();

		Canvas.MouseLeftButtonDown +=
			cnvEQ_MouseLeftButtonDown;

		Canvas.KeyDown += cnvEQ_KeyDown;

		Canvas.MouseLeave +=
			cnvEQ_MouseLeave;

		Canvas.MouseLeftButtonUp +=
			cnvEQ_MouseLeftButtonUp;

		Canvas.MouseMove += cnvEQ_MouseMove;

		Canvas.SizeChanged +=
			CnvEQ_OnSizeChanged;

		EQ.PropertyChanged += EQ_PropertyChanged;
		foreach (var band in EQ.Bands)
		{
			band.PropertyChanged += EQ_PropertyChanged;
		}
	}

	/// <summary>
	/// A new size changes the scale fields, so the whole frame is redrawn for the new dimensions.
	/// </summary>
	public void CnvEQ_OnSizeChanged(
		object sender,
		System.Windows.SizeChangedEventArgs e
	) {
		RequestDraw();
	}
}
