/*
 * Returns the physics chapter list for a class number as the string built by
 * SyllabusPathJson.Build. Physics picks one of three fixed sets by class band. ForClass reaches it
 * only for subjects that name physics without chemistry or biology. Each set is a run of Ch calls,
 * one per chapter, with the title first and the topics after. Nothing is kept between calls, so
 * each lookup builds its string afresh.
 */
using BellaLio.App.Services;

namespace BellaLio.App.Helpers.SyllabusPath;

internal static partial class SyllabusPathDetailScience
{
    /// <summary>
    /// Thresholds are tested from the top down. 11 or more, e.g. 12, gives Physics1112, and 9 or 10
    /// gives Physics910. 8 and below, including 0 and negatives, gets the five introductory
    /// chapters built inline here, each with four topics.
    /// </summary>
    static string Physics(int classNum) => classNum >= 11 ? Physics1112() : classNum >= 9 ? Physics910() : SyllabusPathJson.Build(
        SyllabusPathJson.Ch("Motion", "Distance and displacement", "Speed and velocity", "Acceleration", "Graphs of motion"),
        SyllabusPathJson.Ch("Force and Laws of Motion", "Newton's three laws", "Friction", "Circular motion", "Applications"),
        SyllabusPathJson.Ch("Gravitation", "Universal law", "Free fall", "Mass and weight", "Thrust and pressure"),
        SyllabusPathJson.Ch("Work and Energy", "Work done", "Kinetic and potential energy", "Power", "Conservation of energy"),
        SyllabusPathJson.Ch("Sound", "Production and propagation", "Characteristics of sound", "Echo and reverberation", "SONAR"));

    /// <summary>
    /// Every chapter in this band lists five topics, one more than each chapter of the inline set
    /// above.
    /// </summary>
    static string Physics910() => SyllabusPathJson.Build(
        SyllabusPathJson.Ch("Light — Reflection and Refraction", "Laws of reflection", "Mirror formula", "Refraction through lenses", "Lens formula", "Power of lens"),
        SyllabusPathJson.Ch("Human Eye and Colourful World", "Structure of eye", "Defects and correction", "Dispersion", "Atmospheric refraction", "Scattering"),
        SyllabusPathJson.Ch("Electricity", "Ohm's law", "Resistance combinations", "Heating effect", "Electric power", "Domestic circuits"),
        SyllabusPathJson.Ch("Magnetic Effects of Current", "Magnetic field patterns", "Force on conductor", "Electric motor principle", "Electromagnetic induction", "Generator"),
        SyllabusPathJson.Ch("Sources of Energy", "Conventional sources", "Non-conventional sources", "Solar and wind energy", "Nuclear energy", "Environmental impact"));

    /// <summary>
    /// Fourteen chapters, the longest physics set. Most carry four topics, while Current
    /// Electricity and Magnetism and EMI carry five. Used for any classNum of 11 or above, with no
    /// upper limit.
    /// </summary>
    static string Physics1112() => SyllabusPathJson.Build(
        SyllabusPathJson.Ch("Physical World and Measurement", "Scope and excitement of physics", "Units and dimensions", "Errors in measurement", "Significant figures"),
        SyllabusPathJson.Ch("Kinematics", "Motion in straight line", "Projectile motion", "Relative velocity", "Graphical analysis"),
        SyllabusPathJson.Ch("Laws of Motion", "Newton's laws", "Friction", "Circular motion dynamics", "Banking of roads"),
        SyllabusPathJson.Ch("Work, Energy and Power", "Work-energy theorem", "Conservation of mechanical energy", "Collisions", "Power"),
        SyllabusPathJson.Ch("Rotational Motion", "Centre of mass", "Torque and angular momentum", "Moment of inertia", "Rolling motion"),
        SyllabusPathJson.Ch("Gravitation", "Kepler's laws", "Universal gravitation", "Gravitational potential energy", "Satellites and escape velocity"),
        SyllabusPathJson.Ch("Properties of Matter", "Elasticity", "Surface tension", "Viscosity", "Bernoulli's theorem"),
        SyllabusPathJson.Ch("Thermodynamics", "Zeroth, first, second laws", "Heat engines", "Refrigerators", "Entropy"),
        SyllabusPathJson.Ch("Oscillations and Waves", "SHM equations", "Wave motion", "Sound waves", "Doppler effect"),
        SyllabusPathJson.Ch("Electrostatics", "Coulomb's law", "Electric field and potential", "Gauss law", "Capacitors"),
        SyllabusPathJson.Ch("Current Electricity", "Drift velocity", "Ohm's law", "Kirchhoff's rules", "Wheatstone bridge", "Potentiometer"),
        SyllabusPathJson.Ch("Magnetism and EMI", "Biot-Savart law", "Ampere's law", "Moving coil galvanometer", "Faraday's laws", "AC generator"),
        SyllabusPathJson.Ch("Optics", "Reflection and refraction", "Lens and mirror formulae", "Wave optics: interference", "Diffraction and polarisation"),
        SyllabusPathJson.Ch("Modern Physics", "Dual nature of radiation", "Photoelectric effect", "Atoms and nuclei", "Semiconductor devices"));
}
