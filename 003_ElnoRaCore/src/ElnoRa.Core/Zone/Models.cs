namespace ElnoRa.Core;
