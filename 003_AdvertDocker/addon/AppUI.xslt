<?xml version="1.0" encoding="utf-8"?>
<!-- CDR快应用 add-on UI: the main docker, the cleaner docker and the AI toggle button. The
     installer replaces __RUNTIME_DIR__ with the runtime folder; the hot updater later rewrites
     that folder path. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform"
                xmlns:frmwrk="Corel Framework Data" exclude-result-prefixes="frmwrk">
  <xsl:output method="xml" encoding="UTF-8" indent="yes"/>

  <frmwrk:uiconfig>
    <frmwrk:applicationInfo userConfiguration="true"/>
  </frmwrk:uiconfig>

  <xsl:template match="node()|@*">
    <xsl:copy>
      <xsl:apply-templates select="node()|@*"/>
    </xsl:copy>
  </xsl:template>

  <xsl:template match="uiConfig/items">
    <xsl:copy>
      <xsl:apply-templates select="node()|@*"/>
      <itemData guid="0f93ef7c-cecc-4bc4-bacf-c14e479906c3" type="wpfhost" hostedType="__RUNTIME_DIR__\AdvertDocker.dll,AdvertDocker.Host" enable="true"/>
      <itemData guid="2c3ca012-c7cf-4ed6-86fb-c9cb99d06ce7" type="wpfhost" hostedType="__RUNTIME_DIR__\QuickAppClean.dll,QuickAppClean.CleanerHost" enable="true"/>
      <itemData guid="3c4f0271-a638-4200-96e9-f4420fbc4aab" type="wpfhost" hostedType="__RUNTIME_DIR__\RenteLor.dll,RenteLor.AiToggleButton" enable="true"/>
      <!-- One check button per docker in Window > Dockers (dynamicCategory); *Docker(guid) opens and closes it. -->
      <itemData guid="d1c680f1-f213-4773-bd22-2539e4738998" type="checkButton" caption="CDR快应用" enable="true"
                check="*Docker('9b8362e1-0185-44f1-80b2-0f002c227ded')" dynamicCategory="2cc24a3e-fe24-4708-9a74-9c75406eebcd"/>
      <itemData guid="335986ca-8d02-4a74-8849-b144d6e1ca26" type="checkButton" caption="CDR快应用" enable="true"
                check="*Docker('c1c4b1d9-8783-476f-a1bd-ef6524b303a7')" dynamicCategory="2cc24a3e-fe24-4708-9a74-9c75406eebcd"/>
    </xsl:copy>
  </xsl:template>

  <xsl:template match="uiConfig/dockers">
    <xsl:copy>
      <xsl:apply-templates select="node()|@*"/>
      <dockerData guid="9b8362e1-0185-44f1-80b2-0f002c227ded" userCaption="CDR快应用" wantReturn="true" focusStyle="noThrow">
        <container>
          <item dock="fill" guidRef="0f93ef7c-cecc-4bc4-bacf-c14e479906c3"/>
        </container>
      </dockerData>
      <dockerData guid="c1c4b1d9-8783-476f-a1bd-ef6524b303a7" userCaption="CDR快应用" wantReturn="true" focusStyle="noThrow">
        <container>
          <item dock="fill" guidRef="2c3ca012-c7cf-4ed6-86fb-c9cb99d06ce7"/>
        </container>
      </dockerData>
    </xsl:copy>
  </xsl:template>

  <xsl:template match="uiConfig/commandBars">
    <xsl:copy>
      <xsl:apply-templates select="node()|@*"/>
      <commandBarData guid="55909458-78a4-4c5b-a448-d3d775a177ff" type="toolbar" nonLocalizableName="CDRQuickApp" userCaption="CDR快应用">
        <toolbar>
          <item guidRef="d1c680f1-f213-4773-bd22-2539e4738998"/>
          <item guidRef="3c4f0271-a638-4200-96e9-f4420fbc4aab"/>
        </toolbar>
      </commandBarData>
    </xsl:copy>
  </xsl:template>
</xsl:stylesheet>
