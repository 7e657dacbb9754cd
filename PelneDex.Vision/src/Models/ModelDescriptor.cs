/*
 * Describes one manifest entry: provenance text, expected digest, size, input dimensions and scale
 * factors.
 */
namespace PelneDex.Vision.Models;

public sealed record ModelDescriptor(
    string Id,
    string FileName,
    string Purpose,
    string Architecture,
    string Version,
    string License,
    string Sha256,
    long SizeBytes,
    int InputWidth,
    int InputHeight,
    double InputScale,
    double CropScale);
