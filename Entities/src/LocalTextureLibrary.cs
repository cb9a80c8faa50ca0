using System;using System.Collections.Generic;using System.IO;using EntityMathematics;using Entities.Abstractions.Helper.IO;using Serilog;namespace Entities.Persistence.Texture{public class LocalTextureLibrary:IDisposable{public string LibraryDirectory{get;}private readonly ILogger _logger;private readonly string _textureLibraryRelativeDirectory="TextureLibrary";private readonly Dictionary<string,string>_textureLibraryCache=new Dictionary<string,string>();public LocalTextureLibrary(string dir,ILogger logger){_logger=logger.ForContext<LocalTextureLibrary>();LibraryDirectory=Path.Combine(dir,_textureLibraryRelativeDirectory);LibraryDirectory+=Path.DirectorySeparatorChar;IOHelper.CreateDirectory(LibraryDirectory);CacheTextureLibrary();}
public bool LibraryContainsTextureFile(string pathToFile){
// The file's full content is read and hashed even though only a cache lookup follows.
return IOHelper.FileExists(pathToFile)&&_textureLibraryCache.ContainsKey(GetMd5(pathToFile));}
public bool LibraryContainsTextureMd5(string md5){if(md5==null)return false;
//dict contains md5, but file was deleted
if(!_textureLibraryCache.ContainsKey(md5))return false;if(!IOHelper.FileExists(_textureLibraryCache[md5])){_textureLibraryCache.Remove(md5);return false;}
return true;}
/// <summary>
/// Check's if the given md5 is contained in the cache; returns the path for the texture or null
/// </summary>
/// <param name="md5"></param>
/// <returns></returns>
public string GetLocalTexturePath(string md5){if(!LibraryContainsTextureMd5(md5))return null;return _textureLibraryCache[md5];}
/// <summary>
/// Compares md5 filename and casted md5 String if match works
/// </summary>
/// <param name="pathToFile">path of the texture file to add</param>
/// <returns></returns>
public string AddTextureFileToLibrary(string pathToFile,bool copyOriginal=true,bool moveOriginal=false){if(string.IsNullOrEmpty(pathToFile)){throw new ArgumentNullException("Variable pathToFile is empty");}
if(!IOHelper.FileExists(pathToFile)){throw new ArgumentException("You are trying to add non existing file at: "+pathToFile);}
// The library is keyed by content hash, so identical files under different names map to one entry.
string textureFilePath;var md5=GetMd5(pathToFile);// compute the md5 from the file
if(_textureLibraryCache.ContainsKey(md5)){textureFilePath=_textureLibraryCache[md5];}
else{var textureName=Path.GetFileNameWithoutExtension(pathToFile);var textureExtension=Path.GetExtension(pathToFile);var newTextureFileName=textureName.Contains(md5)?textureName+textureExtension:textureName+"_"+md5+textureExtension;textureFilePath=Path.Combine(LibraryDirectory,newTextureFileName);
//File needs to be copied into local TextureLibrary
if(copyOriginal&&!IOHelper.FileExists(textureFilePath)){//copyOriginal - copyFile and move file with different name
// An existing file at the target name is not overwritten. A mismatched one is caught by the hash
// check below.
IOHelper.Copy(pathToFile,textureFilePath,false);}
else if(!copyOriginal){textureFilePath=pathToFile;}
if(md5!=GetMd5(textureFilePath)){throw new InvalidOperationException("Failed to correctly copy file: "+pathToFile);}
AddFileToLibrary(md5,textureFilePath);}
// The non-short-circuit & still needs both flags true. The original is deleted even when the hash
// was cached and nothing was copied.
if(copyOriginal&moveOriginal){File.Delete(pathToFile);}
return textureFilePath;}
public bool DeleteTextureFromLibrary(string md5){if(!string.IsNullOrEmpty(md5)){if(_textureLibraryCache.ContainsKey(md5)){IOHelper.DeleteFile(_textureLibraryCache[md5]);_textureLibraryCache.Remove(md5);return true;}
_logger.Warning("MD5 is not contained in libraryCache");return false;}
_logger.Information("LocalTextureLibrary: requested deletion failed, texture not in library");return false;}
public void CleanLibrary(){
foreach(var md5FileNamePair in _textureLibraryCache){IOHelper.DeleteFile(md5FileNamePair.Value);}
_textureLibraryCache.Clear();}
/// <summary>
/// Computes the md5 of the file's content
/// </summary>
/// <param name="filePath"></param>
/// <returns></returns>
public string GetMd5(string filePath){
var fileBytes=IOHelper.ReadFileBytes(filePath);
return HashComputer.ComputeMD5String(fileBytes);}
private void CacheTextureLibrary(){
var files=ListAllFilesInDirectory();
var md5s=new string[files.Length];for(var i=0;i<files.Length;i++){md5s[i]=GetMd5(files[i]);}
// A second file with the same content overwrites the earlier mapping, so only the last file listed
// is kept per hash.
for(var i=0;i<md5s.Length;i++){_textureLibraryCache[md5s[i]]=files[i];}}
private void AddFileToLibrary(string md5,string fileName){if(!_textureLibraryCache.ContainsKey(md5))_textureLibraryCache.Add(md5,fileName);}
private string[]ListAllFilesInDirectory(){
return Directory.GetFiles(LibraryDirectory);}
// Holds no open files: disposing only drops the cached md5 map.
public void Dispose(){_textureLibraryCache.Clear();}}}
