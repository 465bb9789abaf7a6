/*
 * Draws a slowly spinning copper-toned sphere ringed by three tilted tori as a non-interactive 3D
 * backdrop for the owning window. The constructor builds the camera, the lights and a turntable
 * group whose single rotation drives the whole animation. Sphere and Torus lay vertices out column
 * by column, so the shared AddFaces can stitch both into triangles. A dispatcher timer advances
 * the turntable angle, and UpdateAnimation starts or stops it whenever loading, visibility or the
 * owner's window state changes, so no ticks run while nothing can be seen.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace Jarvis.Launcher;

internal sealed class CoreVisual : Viewport3D
{
    private readonly Window _owner;
    private readonly PerspectiveCamera _camera;
    /// <summary>
    /// Shared by the turntable transform and the timer; its slightly tilted axis makes the spin
    /// wobble instead of turning flat about the vertical.
    /// </summary>
    private readonly AxisAngleRotation3D _rotation = new(new Vector3D(0.18, 1, 0.12), 0);
    /// <summary>
    /// A 33 ms interval gives roughly 30 ticks per second; at 0.22 degrees per tick a full turn
    /// takes about 1636 ticks, close to 54 seconds.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _timer = new()
    {
        Interval = TimeSpan.FromMilliseconds(33)
    };

    public CoreVisual(Window owner)
    {
        _owner = owner;
        ClipToBounds = true;
        // Disabling hit testing lets clicks pass through to controls layered over the scene.
        IsHitTestVisible = false;
        _camera = new PerspectiveCamera(new Point3D(0, .25, 7.8), new Vector3D(0, -.25, -7.8),
            new Vector3D(0, 1, 0), 65);
        Camera = _camera;
        SizeChanged += (_, _) =>
        {
            // A zero size, for example before layout or while collapsed, would divide by zero or
            // give a meaningless angle, so the previous field of view is kept.
            if (ActualHeight > 0 && ActualWidth > 0)
            {
                // WPF treats FieldOfView as horizontal; widening it with the aspect ratio holds
                // the vertical view near 36 degrees. For 800x600: tan(18°)·1.333 ≈ 0.433, atan ≈
                // 23.4°, doubled ≈ 46.8°, with 130 as the upper limit.
                _camera.FieldOfView = Math.Min(130, 2 * Math.Atan(
                    Math.Tan(Math.PI / 10) * ActualWidth / ActualHeight) * 180 / Math.PI);
            }
        };

        var scene = new Model3DGroup();
        scene.Children.Add(new AmbientLight(Color.FromRgb(58, 30, 21)));
        scene.Children.Add(new DirectionalLight(Color.FromRgb(255, 199, 150), new Vector3D(-2, -1, -3)));
        scene.Children.Add(new DirectionalLight(Color.FromRgb(171, 49, 29), new Vector3D(2, .5, 1)));
        scene.Children.Add(new PointLight(Color.FromRgb(228, 106, 59), new Point3D(2, 2, 3)));
        var turntable = new Model3DGroup
        {
            Transform = new RotateTransform3D(_rotation)
        };
        turntable.Children.Add(new GeometryModel3D(Sphere(.84, 36, 24), Copper(Color.FromRgb(143, 56, 32))));
        // Each ring gets its own fixed tilt beneath the shared turntable spin, so the three orbit
        // at different angles while rotating together.
        AddRing(turntable, 1.19, .04, new Vector3D(1, 0, 0), 66, Color.FromRgb(219, 143, 91));
        AddRing(turntable, 1.52, .028, new Vector3D(0, 0, 1), 62, Color.FromRgb(193, 91, 54));
        AddRing(turntable, 1.82, .022, new Vector3D(1, 0, 1), -53, Color.FromRgb(235, 169, 111));
        scene.Children.Add(turntable);
        Children.Add(new ModelVisual3D { Content = scene });

        _timer.Tick += (_, _) =>
        {
            if (_owner.WindowState != WindowState.Minimized && IsVisible)
            {
                // The modulo keeps the angle within 0–360 so it never grows without bound over a
                // long session.
                _rotation.Angle = (_rotation.Angle + .22) % 360;
            }
        };
        Loaded += (_, _) => UpdateAnimation();
        Unloaded += (_, _) => _timer.Stop();
        IsVisibleChanged += (_, _) => UpdateAnimation();
        _owner.StateChanged += (_, _) => UpdateAnimation();
        _owner.Closed += (_, _) => _timer.Stop();
    }

    /// <summary>
    /// Runs the timer only when all three conditions hold, so every event that can change one of
    /// them must route here.
    /// </summary>
    private void UpdateAnimation()
    {
        if (IsLoaded && IsVisible && _owner.WindowState != WindowState.Minimized)
        {
            _timer.Start();
        }
        else
        {
            _timer.Stop();
        }
    }

    /// <summary>
    /// Frozen materials are immutable and can be reused, for instance as both the front and back
    /// material of a ring.
    /// </summary>
    private static MaterialGroup Copper(Color color)
    {
        var material = new MaterialGroup
        {
            Children = { new DiffuseMaterial(new SolidColorBrush(color)),
                new SpecularMaterial(new SolidColorBrush(Color.FromRgb(244, 186, 141)), 48) }
        };
        material.Freeze();
        return material;
    }

    private static void AddRing(Model3DGroup parent, double radius, double tube,
        Vector3D axis, double angle, Color color)
    {
        var material = Copper(color);
        // Reusing the material as BackMaterial keeps the inner faces of the thin tube visible when
        // the camera sees into it.
        parent.Children.Add(new GeometryModel3D(Torus(radius, tube, 72, 8), material)
        {
            BackMaterial = material,
            Transform = new RotateTransform3D(new AxisAngleRotation3D(axis, angle))
        });
    }

    private static MeshGeometry3D Torus(double radius, double tube, int segments, int sides)
    {
        var mesh = new MeshGeometry3D();
        // Loops run to segments and sides inclusive, duplicating the seam vertices so AddFaces
        // never has to wrap indices back to zero.
        for (var i = 0; i <= segments; i++)
        {
            var a = i * Math.PI * 2 / segments;
            for (var j = 0; j <= sides; j++)
            {
                var b = j * Math.PI * 2 / sides;
                var r = radius + tube * Math.Cos(b);
                mesh.Positions.Add(new Point3D(r * Math.Cos(a), tube * Math.Sin(b),
                    r * Math.Sin(a)));
                // The normal points from the tube's centre circle toward the surface point and is
                // already unit length, since it is the position offset divided by tube.
                mesh.Normals.Add(new Vector3D(Math.Cos(b) * Math.Cos(a), Math.Sin(b),
                    Math.Cos(b) * Math.Sin(a)));
            }
        }
        AddFaces(mesh, segments, sides);
        mesh.Freeze();
        return mesh;
    }

    private static MeshGeometry3D Sphere(double radius, int segments, int stacks)
    {
        var mesh = new MeshGeometry3D();
        for (var i = 0; i <= segments; i++)
        {
            var theta = i * Math.PI * 2 / segments;
            for (var j = 0; j <= stacks; j++)
            {
                // Phi goes from 0 to pi, pole to pole, while theta sweeps the full circle; the
                // unit normal scaled by radius becomes the position.
                var phi = j * Math.PI / stacks;
                var normal = new Vector3D(Math.Sin(phi) * Math.Cos(theta), Math.Cos(phi),
                    Math.Sin(phi) * Math.Sin(theta));
                mesh.Positions.Add(new Point3D(normal.X * radius, normal.Y * radius, normal.Z * radius));
                mesh.Normals.Add(normal);
            }
        }
        AddFaces(mesh, segments, stacks);
        mesh.Freeze();
        return mesh;
    }

    /// <summary>
    /// Expects (columns+1)·(rows+1) vertices stored column by column, the layout both generators
    /// produce. With rows = 8, cell i = 0, j = 0 gives a = 0 and b = 9, so the triangles are (0, 9,
    /// 1) and (1, 9, 10).
    /// </summary>
    private static void AddFaces(MeshGeometry3D mesh, int columns, int rows)
    {
        for (var i = 0; i < columns; i++)
        {
            for (var j = 0; j < rows; j++)
            {
                var a = i * (rows + 1) + j;
                var b = a + rows + 1;
                mesh.TriangleIndices.Add(a); mesh.TriangleIndices.Add(b); mesh.TriangleIndices.Add(a + 1);
                mesh.TriangleIndices.Add(a + 1); mesh.TriangleIndices.Add(b); mesh.TriangleIndices.Add(b + 1);
            }
        }
    }
}
