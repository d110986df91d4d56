/*
 * Stand-in for the device's DirectShow filter DLLs (AudioConverterFilter, AudioOutFilter,
 * FullscreenRendererFilter, TalmedorSourceFilter): the program only loads them at start, so each
 * is this empty loadable library; the source filter itself is in the TalmedorPlayer.dll stand-in.
 */
int galneVex_filter_loaded(void) { return 1; }
