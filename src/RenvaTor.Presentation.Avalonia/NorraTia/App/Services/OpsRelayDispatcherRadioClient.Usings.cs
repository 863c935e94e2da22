using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.Services;
