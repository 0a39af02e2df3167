/*
 * Renders a merged statistics data set as an SVG flower in which each node row becomes a petal
 * whose angular share of the circle equals its share of all keys. GenerateSvg reads the Node,
 * Distribution and Summary tables of Source and draws an inner and an outer reference circle. It
 * then walks the node rows in order, advancing a start angle by each petal's width. Inside a
 * petal, the Distribution counts for that node become bars, placed along the radius by slot value
 * and sized by key count. Source must be set, with a Summary table holding at least one row,
 * before GenerateSvg is called.
 */
using System;
using System.Data;
using System.Globalization;
using System.Linq;
using System.IO;
using System.Xml;

using Common;

namespace BRIVOTEC.Consensus.Statistics
{
    internal class FlowerBuilder
    {
        public DataSet Source { get; set; }

        /// <summary>
        /// The summary values are read with unboxing casts, so the columns must hold int and double
        /// values as the merged data set defines them.
        /// </summary>
        protected int NumberOfNodes => (int)Summary["NumberOfNodes"];
        protected DataRowCollection Nodes => Source.Tables["Node"].Rows;
        protected DataRowCollection Distribution => Source.Tables["Distribution"].Rows;
        protected DataRow Summary => Source.Tables["Summary"].Rows[0];

        protected const string SVG = "http://www.w3.org/2000/svg";

        /// <summary>
        /// Submits a debug log entry with this builder's text padded to 30 characters, followed by
        /// the message.
        /// </summary>
        private void Trace(string message)
        {
            Log.CreateDebug().WithHeader("[{0,-30}] {1}", this, message).Submit();
        }

        /// <summary>
        /// Writes the whole document to the stream through an XmlWriter; disposing the writer at
        /// the end flushes it, and with default settings the stream itself stays open.
        /// </summary>
        public void GenerateSvg(in Stream result)
        {
            // Angles are in radians, and anglestart moves forward by each petal's width. The radii
            // 16 and 50 bound the ring in which bars are drawn, leaving a 34-unit band. radians
            // holds the first slot, not an angle.
            double anglestart = 0;
            double angleend = 2 * Math.PI;
            double outter = 50;
            double inner = 16;
            double radians;

            // With showlimits false, only the two circles are emitted; the petal boundary, axis
            // and guide lines are skipped.
            bool showlimits = false;
            bool showlines = true;

            // Total keys over all nodes; a petal's width is its key count divided by this total,
            // times 2π.
            int sum = Nodes.Cast<DataRow>().Sum(r => ((int)r["NumberOfKeys"]));
            radians = (double)Summary["FirstSlot"];
            var last = (double)Summary["LastSlot"];
            var interval = (int)Summary["IntervalQuotient"];

            using (var writer = System.Xml.XmlWriter.Create(result, new XmlWriterSettings()
            {
                Indent = true
            }))
            {
                double width = 140;
                double height = 140;
                writer.WriteStartElement("svg", SVG);
                writer.WriteAttributeString("width", width.ToString());
                writer.WriteAttributeString("height", height.ToString());
                writer.WriteAttributeString("viewbox", "0 0 600 600");

                writer.WriteStartElement("style");
                writer.WriteString(@"
                    .axis { stroke: lightgray; stroke-width: 0.2; }
                    .limit { stroke: lightblue; stroke-width: 0.2; fill: transparent; }
                    .blue { stroke: lightblue; stroke-width: 0.2; fill: transparent; }
                    .green { stroke: green; stroke-width: 0.2; fill: transparent; }
                    .bar { stroke: blue; stroke-width: 0.2; fill: blue; }
                    ");
                writer.WriteEndElement(); // end style

                writer.WriteStartElement("g");
                // Moves the origin to the centre of the 140 by 140 canvas so the circles and
                // petals are placed around (0,0).
                writer.WriteAttributeString("transform", "translate(" + (width / 2).ToString() + "," + (height / 2).ToString() + ")");
                if (showlimits | showlines)
                {
                    writer.WriteStartElement("circle");
                    writer.WriteAttributeString("class", "limit");
                    writer.WriteAttributeString("cx", "0");
                    writer.WriteAttributeString("cy", "0");
                    writer.WriteAttributeString("r", inner.ToString());
                    writer.WriteEndElement();
                }

                if (showlimits | showlines)
                {
                    writer.WriteStartElement("circle");
                    writer.WriteAttributeString("class", "limit");
                    writer.WriteAttributeString("cx", "0");
                    writer.WriteAttributeString("cy", "0");
                    writer.WriteAttributeString("r", outter.ToString());
                    writer.WriteEndElement();
                }

                foreach (DataRow p in Nodes)
                {
                    int nkeys = ((int)p["NumberOfKeys"]);
                    // For example, with key counts 30 and 10 and a sum of 40, the first petal
                    // spans 2π·30/40 = 3π/2 and the second π/2.
                    double petalpy = (angleend * nkeys / sum);
                    int id = (int)p["ID"];

                    // start and end at the midpoint, y-axis.
                    double angle = petalpy / 2;
                    // Direction of the petal's midpoint; its bars are drawn along this ray.
                    double radian = anglestart + angle;


                    // display the virtual petal limits at the center of the flower
                    if (showlimits)
                    {
                        writer.WriteStartElement("line");
                        writer.WriteAttributeString("class", "limit");
                        writer.WriteAttributeString("x1", (inner * Math.Cos(anglestart)).ToString());
                        writer.WriteAttributeString("y1", (inner * Math.Sin(anglestart)).ToString());
                        writer.WriteAttributeString("x2", (outter * Math.Cos(anglestart)).ToString());
                        writer.WriteAttributeString("y2", (outter * Math.Sin(anglestart)).ToString());
                        writer.WriteEndElement();
                    }

                    // indicate the position of the end points of this petal where to render it
                    var x0 = inner * Math.Cos(radian);
                    // (x0,y0) is where the petal's axis meets the inner circle; the petal group is
                    // anchored there.
                    var y0 = inner * Math.Sin(radian);
                    if (showlimits)
                    {
                        writer.WriteStartElement("line");
                        writer.WriteAttributeString("class", "axis");
                        writer.WriteAttributeString("x1", x0.ToString());
                        writer.WriteAttributeString("y1", y0.ToString());
                        writer.WriteAttributeString("x2", (outter * Math.Cos(radian)).ToString());
                        writer.WriteAttributeString("y2", (outter * Math.Sin(radian)).ToString());
                        writer.WriteEndElement();
                    }

                    // Slot range across all nodes; a single slot counts as one bucket wide.
                    var slots = Math.Max(last - radians, 1d / interval);
                    // data is the number of 1/interval-wide buckets across the range; with
                    // interval 1024, first slot 0.5 and last slot 0.75, slots is 0.25 and data is
                    // 256.
                    var data = interval * slots;
                    var chart = outter - inner; // full radians
                    // cratio maps a slot offset onto the 34-unit band, so in the example it is
                    // 34/0.25 = 136 and slot 0.625 lands at x = 17.
                    var cratio = chart / slots; // chart to slot radio
                    // Each bar is 0.69 of one bucket's drawn width, which leaves gaps between
                    // bars; in the example 0.69·34/256 ≈ 0.092. With a single slot, data is 1 and
                    // a bar is 0.69·34 ≈ 23.5 wide.
                    var limratio = 0.69 * chart / data; // chart to slot radio

                    // An angle times a radius gives half the petal's arc length at that radius, so
                    // minrad and maxrad are the petal's half-widths at the inner and outer
                    // circles, and mrad is the half-width at the middle of the band.
                    var minrad = angle * inner;
                    var maxrad = angle * outter;

                    // Create petal.
                    var mrad = minrad + (maxrad - minrad) / 2;
                    var bar = 4 * maxrad / nkeys;


                    // a petal 
                    writer.WriteStartElement("g");
                    // SVG rotate takes degrees, and on the y-down canvas it turns the same way as
                    // the Cos/Sin placement. The group's local x-axis therefore points outward
                    // along the petal, and local y runs across it.
                    writer.WriteAttributeString("transform", " translate(" + x0.ToString(CultureInfo.InvariantCulture) + ", " + y0.ToString(CultureInfo.InvariantCulture) + ") rotate(" + rad2deg(radian).ToString(CultureInfo.InvariantCulture) + ")");


                    if (showlimits)
                    {
                        // draw max forward line, 'zero' an axis line in the same direction as the petal
                        writer.WriteStartElement("line");
                        writer.WriteAttributeString("class", "blue");
                        writer.WriteAttributeString("x1", "0");
                        writer.WriteAttributeString("y1", "0");
                        writer.WriteAttributeString("x2", "0");
                        writer.WriteAttributeString("y2", minrad.ToString(CultureInfo.InvariantCulture));
                        writer.WriteEndElement();

                        // draw max forward line
                        writer.WriteStartElement("line");
                        writer.WriteAttributeString("class", "blue");
                        writer.WriteAttributeString("x1", chart.ToString(CultureInfo.InvariantCulture));
                        writer.WriteAttributeString("y1", "0");
                        writer.WriteAttributeString("x2", chart.ToString(CultureInfo.InvariantCulture));
                        writer.WriteAttributeString("y2", maxrad.ToString(CultureInfo.InvariantCulture));
                        writer.WriteEndElement();

                        // draw expected forward line
                        writer.WriteStartElement("line");
                        writer.WriteAttributeString("class", "green");
                        writer.WriteAttributeString("x1", "0");
                        writer.WriteAttributeString("y1", mrad.ToString(CultureInfo.InvariantCulture));
                        writer.WriteAttributeString("x2", chart.ToString(CultureInfo.InvariantCulture));
                        writer.WriteAttributeString("y2", mrad.ToString(CultureInfo.InvariantCulture));
                        writer.WriteEndElement();
                    }

                    // get the name of the column
                    string nodekey = "N" + id.ToString();

                    // get the biggest value of that particular node column in the distribution table
                    int vmax = Distribution
                        .Cast<DataRow>()
                        .Select(r => r[nodekey])
                        .OfType<int>()
                        .DefaultIfEmpty(0)
                        .Max();

                    // scale the height of the bars acoordingly
                    double scale = 0.8 * mrad / vmax;

                    // start rendering bars for this petal
                    foreach (DataRow row in Distribution)
                    {
                        // Slot is the Distribution table's primary key, so there is one row per
                        // affinity bucket seen in any node.
                        double slot = (double)row["Slot"];


                        int keycount;
                        // The column name N plus the row's ID matches the merged set, where IDs
                        // and columns are both numbered from 1 in the same order.
                        object obj = row[nodekey];

                        // Rows where this node has no count hold DBNull rather than an int and
                        // draw no bar.
                        if (obj is int)
                        {
                            keycount = (int)obj;
                        }
                        else
                        {
                            continue; // skip rendering it 
                        }

                        // Offset from the first slot along the petal axis, from 0 at the inner
                        // circle to 34 at the last slot.
                        var x = (slot - radians) * cratio;
                        // Half-height of the bar; scale makes the node's largest count reach 0.8
                        // of mrad, so bars stay within the petal's middle width.
                        var r = keycount * scale;

                        writer.WriteStartElement("rect");
                        writer.WriteAttributeString("class", "bar");
                        writer.WriteAttributeString("x", x.ToString(CultureInfo.InvariantCulture));
                        writer.WriteAttributeString("y", (-r).ToString(CultureInfo.InvariantCulture));
                        writer.WriteAttributeString("width", limratio.ToString(CultureInfo.InvariantCulture));
                        // Starting at -r with height 2r centres the rectangle on the petal axis.
                        writer.WriteAttributeString("height", (2 * r).ToString(CultureInfo.InvariantCulture));

                        writer.WriteEndElement();
                    }

                    // output
                    writer.WriteEndElement();// end petal
                    // The next petal begins where this one ends, so after all rows the petals
                    // cover the full 2π.
                    anglestart += petalpy;

                }
                writer.WriteEndElement(); //end g
                writer.WriteEndElement(); // end svg
            }
        }

        /// <summary>
        /// Converts radians to degrees for SVG rotate; for example, π/2 becomes 90.
        /// </summary>
        private double rad2deg(double daxis)
        {
            return 180 * daxis / Math.PI;
        }
    }
}
